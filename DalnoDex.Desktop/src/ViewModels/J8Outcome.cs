namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// There are seven members, 0 to 6. The input checks FormatError and RangeError come before the
/// firmware results.
/// </summary>
public enum J8Outcome
{
    /// <summary>저장 성공.</summary>
    Success,
    /// <summary>입력값 형식 오류.</summary>
    FormatError,
    /// <summary>허용 범위 밖 값.</summary>
    RangeError,
    /// <summary>펌웨어가 이 인자를 지원하지 않음.</summary>
    NotSupported,
    /// <summary>NVS 저장 실패.</summary>
    SaveFailed,
    /// <summary>기타 오류.</summary>
    OtherError,
    /// <summary>wire도 펌웨어 응답선도 응답 없음.</summary>
    NoResponseOrUnknown
}
