namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// None is 0, so a default value means no output is active. This is not a flags enum, so one value
/// names one content.
/// </summary>
public enum LiveOutputActiveContent
{
    /// <summary>아무 송출도 활성화되지 않은 상태.</summary>
    None,

    /// <summary>실시간 Hex 송출이 활성화된 상태.</summary>
    Realtime,

    /// <summary>PLAY_01 (재생 리스트) 송출이 활성화된 상태.</summary>
    Playlist,

    /// <summary>CycleSet 0 (페이지 사이클) 송출이 활성화된 상태.</summary>
    PageCycle,

    /// <summary>STATIC 송출이 활성화된 상태.</summary>
    Static,

    /// <summary>INIT 패턴 송출이 활성화된 상태.</summary>
    InitPattern
}
