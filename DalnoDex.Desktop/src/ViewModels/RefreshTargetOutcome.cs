namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// An unsupported setting and a bad format share one member, so callers cannot tell them apart.
/// </summary>
public enum RefreshTargetOutcome
{
    /// <summary>저장 성공.</summary>
    Success,
    /// <summary>지원하지 않거나 형식 오류.</summary>
    NotSupportedOrFormatError,
    /// <summary>wire 응답 없음 또는 펌웨어 응답선 타임아웃.</summary>
    NoResponseOrUnknown
}
