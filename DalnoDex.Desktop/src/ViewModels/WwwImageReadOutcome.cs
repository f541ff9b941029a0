namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Record is 0 and the default, so an unset value claims the Record fields are valid.
/// </summary>
public enum WwwImageReadOutcome
{
    /// <summary>Record를 펌웨어에서 받음 — Record 필드 유효.</summary>
    Record,
    /// <summary>펌웨어가 해당 J21 옵션을 지원하지 않음(세부코드 0x30 NAK) — 원래 동작 유지.</summary>
    NotSupported,
    /// <summary>wire도 펌웨어 응답선도 응답 없음(타임아웃) — 지원 여부 불확정.</summary>
    NoResponseOrUnknown,
}
