namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Only Success confirms the wipe. SentUnconfirmed and NoResponseOrUnknown both leave the SD
/// content state unknown. Success is 0, so it is also the default.
/// </summary>
public enum WipeSdContentOutcome
{
    /// <summary>완전 초기화 성공 — 펌웨어가 wire success(F4)를 내보내 확정됨.</summary>
    Success,
    /// <summary>입력값 오류 (성분 DA 유효 범위 외).</summary>
    ArgumentError,
    /// <summary>SD 카드 미검출.</summary>
    SdNotDetected,
    /// <summary>passFormat 서브시스템 초기화 실패.</summary>
    FormatFailed,
    /// <summary>Unsupported — 고정 memory/펌웨어 범위 외.</summary>
    NotSupported,
    /// <summary>wire 도달했으나 펌웨어 명시 응답 없음 — 불확정.</summary>
    SentUnconfirmed,
    /// <summary>포트 차단·미연결, 패킷 생성 실패.</summary>
    TransportFailure,
    /// <summary>wire 도달했고 펌웨어 NAK F6 30 수신 또는 펌웨어 응답선 타임아웃 — F4 최종 NAK만으로는 도달 불확정 ("접수되었을 수 있으나 응답을 받지 못함"으로 표시).</summary>
    NoResponseOrUnknown
}
