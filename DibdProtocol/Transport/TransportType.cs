namespace DibdProtocol.Transport;

/// <summary>
/// The link the program talks to the board over. Callers of several versions spell the same link
/// differently, so every spelling is an alias of one value; the canonical name comes first, so
/// <c>ToString()</c> gives Serial/Tcp/Server/Udp/Mqtt/Ble. Serial = 0 is the settings default.
/// </summary>
public enum TransportType
{
    Serial = 0,
    COM = Serial,

    Tcp = 1,
    TCP = Tcp,
    TcpIp = Tcp,
    DirectTcp = Tcp,
    WifiTcp = Tcp,

    /// <summary>The PC listens and the board connects to it.</summary>
    Server = 2,
    TcpServer = Server,

    Udp = 3,
    UDP = Udp,

    Mqtt = 4,
    MQTT = Mqtt,

    /// <summary>A Bluetooth serial COM port on the PC; runs over the serial link.</summary>
    Ble = 5,
    BLE = Ble,
    Bluetooth = Ble,
}
