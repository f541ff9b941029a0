namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// This shares member names with HubModeReadOutcome but not numbers: NotSupported is 2 here and 1
/// there.
/// </summary>
public enum HubModeWriteOutcome
{
    /// <summary>블루투스/WiFi 허브 전환이 완료되어 펌웨어가 재시작됨(또는 곧 재시작될 것임).</summary>
    Success,
    /// <summary>wire는 도달했으나 펌웨어 명시 응답 없음 — 상태 불확정.</summary>
    SentUnconfirmed,
    /// <summary>H/W 모델 2008.06.05 이하에는 없는 기능임.</summary>
    NotSupported,
    /// <summary>펌웨어가 명시적으로 실패 응답을 보냄(양쪽 실패).</summary>
    ExplicitFailure,
    /// <summary>패킷 생성/전송 자체 실패.</summary>
    TransportFailure
}
