using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// nRF54L15 V2 장치 모델 (DISCOVER_RESP 수신 결과).
/// </summary>
public class DbNetV2Device
{
    public string Mac { get; set; } = "";
    /// <summary>
    /// Starts as six zero bytes while Mac starts empty; nothing in this class keeps the two in
    /// step.
    /// </summary>
    public byte[] MacBytes { get; set; } = new byte[6];
    public string Ip { get; set; } = "";
    public string Netmask { get; set; } = "";
    public string Gateway { get; set; } = "";
    public ushort Port { get; set; }
    public bool IsDhcp { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Fw1.Fw2.Fw3 형식 3B 버전.</summary>
    public string FwVersion { get; set; } = "";
}
