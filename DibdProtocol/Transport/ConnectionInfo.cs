namespace DibdProtocol.Transport;

/// <summary>Settings of one link, filled by the program from its settings (ConnectionInfoFactory).</summary>
public sealed class ConnectionInfo
{
    /// <summary>Serial / Bluetooth serial port, e.g. "COM3" or "/dev/ttyUSB0".</summary>
    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 115200;

    /// <summary>TCP client: board address; UDP: board address; TCP server: local address to listen on.</summary>
    public string? Host { get; set; }
    public int Port { get; set; }

    public string MqttBroker { get; set; } = "";
    public int MqttPort { get; set; } = 1883;
    public string MqttUsername { get; set; } = "";
    public string MqttPassword { get; set; } = "";
    /// <summary>MAC of the board the MQTT topics are built from (see <see cref="MqttTransport"/>).</summary>
    public string MqttMac { get; set; } = "";

    /// <summary>Response wait of the settings; the TCP/MQTT connect budget is three times this.</summary>
    public int ResponseLatencyMs { get; set; } = 1000;

    /// <summary>Serial: keep the port open between commands; otherwise it opens for each command.</summary>
    public bool KeepOpen { get; set; }

    /// <summary>Serial DTR/RTS lines (on, as the program's own serial code sets them; a pseudo-terminal needs both off).</summary>
    public bool DtrEnable { get; set; } = true;
    public bool RtsEnable { get; set; } = true;
}
