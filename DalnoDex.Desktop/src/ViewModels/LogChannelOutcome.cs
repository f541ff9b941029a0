namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Success is 0 and the default. There is no separate member for transport failure.
/// </summary>
public enum LogChannelOutcome
{
    /// <summary>성공.</summary>
    Success,
    /// <summary>지원하지 않음 (펌웨어 NAK).</summary>
    NotSupported,
    /// <summary>wire 응답 없음 또는 펌웨어 응답선 타임아웃.</summary>
    NoResponseOrUnknown
}
