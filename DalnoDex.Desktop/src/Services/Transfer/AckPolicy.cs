namespace DalnoDex.Desktop.Services.Transfer;

/// <summary>
/// ACK 처리 정책.
/// </summary>
public enum AckPolicy
{
    /// <summary>ACK 필수 — ACK 없으면 TimeoutException.</summary>
    Required,

    /// <summary>ACK 선택 — ACK 없으면 TimeoutResult를 반환.</summary>
    Optional,

    /// <summary>ACK 무시 — 응답 대기 없이 전송만 수행 (RSP/DDK/UPT).</summary>
    Ignore
}
