namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Success is 0, so a default value reads as a confirmed mode change.
/// </summary>
public enum ColorModeWriteOutcome
{
    /// <summary>펌웨어가 새 색상 모드 적용 응답을 보내 연결됨.</summary>
    Success,
    /// <summary>명시적 펌웨어 응답선이 틀림. 현재 상태 유지.</summary>
    ExplicitFailure,
    /// <summary>wire도 펌웨어 응답선도 응답 없음. 새 모드로 연결된 것이 확인되지 않은 상태.</summary>
    SentUnconfirmed,
    /// <summary>패킷 생성/전송 자체 실패.</summary>
    TransportFailure
}
