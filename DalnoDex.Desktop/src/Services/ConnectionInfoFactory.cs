/*
 * Builds transport connection settings from the app configuration. The serial port, host and port
 * are chosen by connection type, while baud rate, latency and MQTT fields are copied as they are.
 */
using DalnoDex.Desktop.Config;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// AppSettings → ConnectionInfo 변환 헬퍼. ConnectType에 맞는 PortName/Host/Port 선택.
/// LAN Server(TCP)는 AppSettings의 ServerTcpAddr/ServerTcpPort를 매핑한다.
/// </summary>
public static class ConnectionInfoFactory
{
    /// <summary>
    /// Bluetooth uses the BLE port name and every other type uses the open port name. Types other
    /// than TcpIp, Udp and TcpServer get a null host and port 0. A non-null keepOpenOverride
    /// replaces the configured KeepOpen.
    /// </summary>
    public static ConnectionInfo Create(AppSettings cfg, bool? keepOpenOverride = null)
    {
        return new ConnectionInfo
        {
            PortName = cfg.ConnectType == TransportType.Bluetooth
                ? cfg.BlePortName
                : cfg.OpenPortName,
            BaudRate = cfg.SerialBaudRate,
            Host = cfg.ConnectType switch
            {
                TransportType.TcpIp => cfg.TcpIp,
                TransportType.Udp => cfg.UdpIp,
                TransportType.TcpServer => cfg.ServerTcpAddr,
                _ => null,
            },
            Port = cfg.ConnectType switch
            {
                TransportType.TcpIp => cfg.TcpPort,
                TransportType.Udp => cfg.UdpPort,
                TransportType.TcpServer => cfg.ServerTcpPort,
                _ => 0,
            },
            MqttBroker = cfg.MqttBroker,
            MqttPort = cfg.MqttPort,
            MqttUsername = cfg.MqttUsername,
            MqttPassword = cfg.MqttPassword,
            MqttMac = cfg.MqttMac,
            ResponseLatencyMs = cfg.ResponseLatencyMs,
            KeepOpen = keepOpenOverride ?? cfg.KeepOpen,
        };
    }
}
