namespace DalnoDex.Desktop.Helpers;

/// <summary>Bluetooth SPP <c>COMn</c> 인가 순수수신 포트인가 (P2·발신자 선별)</summary>
public readonly record struct BtComPortClassification(BtComPortKind Kind, string BdAddr);
