namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// KeyMismatch requires a wire reply. Silence or explicit failure yields NotSupportedOrNoResponse
/// instead.
/// </summary>
public enum R2UnlockOutcome
{
    /// <summary>해제 성공.</summary>
    Success,
    /// <summary>wire 응답 있음 — 값 불일치 (올바르지 않은 암호).</summary>
    KeyMismatch,
    /// <summary>지원하지 않거나 NoResponse (명시 실패 또는 타임아웃).</summary>
    NotSupportedOrNoResponse
}
