namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Success is 0. Rejected covers both a missing capture and a firmware refusal.
/// </summary>
public enum Dcv2PlaybackOutcome
{
    /// <summary>재전송 성공.</summary>
    Success,
    /// <summary>펌웨어가 DCv2 재전송 키를 알아보지 못함.</summary>
    NotSupported,
    /// <summary>캡처 없음 또는 펌웨어 거부 응답.</summary>
    Rejected,
    /// <summary>wire 응답 없음 (타임아웃).</summary>
    NoResponseOrUnknown,
}
