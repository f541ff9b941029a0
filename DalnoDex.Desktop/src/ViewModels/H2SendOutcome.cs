namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// A timeout counts as Unsupported, not CommFailure. Only real communication errors map to
/// CommFailure.
/// </summary>
public enum H2SendOutcome
{
    /// <summary>저장 성공.</summary>
    Success,
    /// <summary>이 펌웨어는 지원하지 않음 (NAK 또는 타임아웃).</summary>
    Unsupported,
    /// <summary>전송/포트/패킷 생성 등 실제 통신 실패.</summary>
    CommFailure
}
