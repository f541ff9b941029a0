namespace DalnoDex.Desktop.Services;

// BLE 포트 표시용 레코드 — DisplayLabel은 BT 포트에 "(BT)" 트레일 노출.
public sealed record BlePortInfo(string PortName, bool IsBluetooth)
{
    /// <summary>
    /// For example, COM5 with IsBluetooth shows as "COM5 (BT)".
    /// </summary>
    public string DisplayLabel => IsBluetooth ? $"{PortName} (BT)" : PortName;
}
