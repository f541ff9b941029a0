namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// COM 포트 유형.
/// </summary>
public enum BtComPortKind
{
    /// <summary>NonBluetooth — 일반 USB-Serial/가상 COM</summary>
    NonBluetooth,
    /// <summary>BT Outgoing — 앱이 Connect_Requested 예약한 연결 (helper 전송됨)</summary>
    BtOutgoing,
    /// <summary>BT Incoming — 전자라벨 등 외부 장치가 Connect 예약한 연결 (helper 미전송)</summary>
    BtIncoming
}
