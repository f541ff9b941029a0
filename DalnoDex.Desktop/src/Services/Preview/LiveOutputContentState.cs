using System.Collections.Generic;
using DibdProtocol.Model;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// LiveOutputScreen이 소유하는 화면 콘텐츠 상태. playlist·저장 이미지·페이지 슬롯·정적 캔버스·활성 콘텐츠.
/// 단순 상태 그룹이며 타이머·스케줄러를 소유하지 않는다.
/// </summary>
public sealed class LiveOutputContentState
{
    // ── 영상 데이터 (모니터 전환 시 보존 대상) ──
    public LiveOutputPlaylist Playlist { get; set; } = null!;
    /// <summary>
    /// ImageStore and PageSlots are get-only, so they can only be changed in place and never
    /// replaced. References held elsewhere stay valid for this object's lifetime.
    /// </summary>
    public Dictionary<int, LiveOutputStoredImage> ImageStore { get; } = new();
    public Dictionary<int, Dictionary<byte, DisplayMessageSpec>> PageSlots { get; } = new();
    public IReadOnlyDictionary<byte, DisplayMessageSpec>? RealtimeSections { get; set; }
    public int PageCount { get; set; }
    public LiveOutputFrame? StaticFrame { get; set; }
    public LiveOutputActiveContent? Active { get; set; }
    public LiveOutputActiveContent? BaseActive { get; set; }

    // 전원 상태(클라이언트 보이기/숨기기). 모니터 전환 시 보존.
    public bool PowerOn { get; set; } = true;
}
