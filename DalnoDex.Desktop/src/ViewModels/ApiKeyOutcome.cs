namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Valid keys are 8 to 12 characters long. Success is 0, so an unassigned outcome reads as saved.
/// </summary>
public enum ApiKeyOutcome
{
    /// <summary>API 키 저장 성공.</summary>
    Success,
    /// <summary>입력 형식 오류 (영숫자만 허용).</summary>
    FormatError,
    /// <summary>8자 미만.</summary>
    TooShort,
    /// <summary>12자 초과.</summary>
    TooLong,
    /// <summary>NVS 저장 실패 — 메타 오류(P1d) 또는 wire NACK.</summary>
    NvsWriteFailed,
    /// <summary>타임아웃/NoResponse — 통신 경로 정상화 후 재시도 필요.</summary>
    RejectedNotSerialOrNoResponse
}
