using DibdProtocol.Model;
using NorbeVik.Core.Rendering;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// Hardware-pattern timing model (docs/hardware_pattern_findings.md):
/// 펌웨어는 effect 완료 후에 hold 카운트다운을 시작한다 (onEffEnd 호출 후 hold 타이머 작동).
/// Repository 소스(SectionPlayer)의 <c>_isWaitingAtCycleEnd</c> 패턴과 일치.
///
/// 페이지 사이클에서는 펌웨어가 section.WaitAtCycleEnd=true를 강제한다
/// (SendData_PlayList_Page_BW 420라인)
/// — 마지막 페이지도 hold 후 첫 페이지로 돌아가지 않고 마지막 페이지에 머문다.
///
/// 본 인터페이스도 동일하게 Reset → Tick → ... → CycleCompleted=true 까지
/// 한 번의 사이클을 시뮬레이션하며, FrameReady는 매 Tick에서 발화한다.
/// 외부 소비자는 이벤트 누수(leak) 없음이 보장된 Subscribe/Unsubscribe 쌍 사용.
/// </summary>
public interface IPreviewSectionPlayer
{
    /// <summary>
    /// 첫 프레임을 렌더하고 cappedHoldMs를 산출.
    /// - entries.Count == 0 → 빈 캔버스 + TimelineFinished=true 의미의 내부 상태.
    /// - HoldTime &gt; 655 → cappedHoldMs &lt;= 65500으로 floor.
    /// </summary>
    void Reset(
        DisplayMessageSpec spec,
        FontGroupRenderers renderers,
        int canvasW,
        int canvasH,
        out int cappedHoldMs);

    /// <summary>러너가 매 tick 호출. 폰트 인덱스 진행 + 새 프레임 필요 시 FrameReady 발화.</summary>
    void Tick();

    /// <summary>현재 상태의 RGB 프레임을 즉시 렌더 (Reset/Tick 후 호출).</summary>
    PreviewSectionFrame RenderCurrentFrame();

    /// <summary>현재 상태의 진단 정보 스냅샷.</summary>
    PreviewSectionDiagnostics GetDiagnostics();

    /// <summary>
    /// 페이지 사이클 모드: 펌웨어 420라인 패턴 — section.Entries 끝에서 hold 후
    /// 마지막 폰트를 무한 표시 (CycleCompleted=false 유지). 기본 false.
    /// HexSectionRunner의 IsPageCycle == true 일 때 설정한다.
    /// </summary>
    bool WaitAtCycleEnd { get; set; }

    /// <summary>
    /// 페이지 사이클이 한 번이라도 끝까지 진행했는지.
    /// TimelineFinished는 진행률 UI(i/N) 용도로 유지(진행이 N에 끝남).
    /// </summary>
    bool CycleCompleted { get; }

    /// <summary>
    /// 처음부터 다시 시작 (16-page 같은 페이지 사이클에서 펌웨어 첫 페이지로 복귀의 호스트 미러).
    /// Reset(isTimeline=true)와 동일하지만 spec 재사용 — 호출자가 spec을 다시 넘기지 않도록.
    /// </summary>
    void RestartCycle();
}
