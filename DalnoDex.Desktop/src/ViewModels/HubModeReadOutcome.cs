namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Success is 0 and the default. There are four members, numbered 0 to 3.
/// </summary>
public enum HubModeReadOutcome
{
    /// <summary>값을 읽는 데 성공했음.</summary>
    Success,
    /// <summary>이 펌웨어가 이 기능을 지원하지 않음.</summary>
    NotSupported,
    /// <summary>그 외 오류 (포트 차단 등).</summary>
    OtherError,
    /// <summary>wire도 펌웨어 응답선도 응답 없음.</summary>
    NoResponseOrUnknown
}
