namespace DibdProtocol.Transport;

/// <summary>Creates one link per type on first use, keeps it, and holds the type in use.</summary>
public sealed class TransportRegistry
{
    private static readonly Dictionary<TransportType, Func<ITransport>> Factories = new()
    {
        [TransportType.Serial] = () => new SerialTransport(),
        [TransportType.Tcp] = () => new TcpClientTransport(),
        [TransportType.Server] = () => new TcpServerTransport(),
        [TransportType.Udp] = () => new UdpTransport(),
        [TransportType.Mqtt] = () => new MqttTransport(),
        // Bluetooth is a Bluetooth serial COM port on the PC (ConnectionInfo.PortName = BlePortName).
        [TransportType.Ble] = () => new SerialTransport(),
    };

    private readonly Dictionary<TransportType, ITransport> _instances = new();
    private readonly object _lock = new();
    private TransportType _currentType = TransportType.Serial;

    public TransportType CurrentType
    {
        get { lock (_lock) return _currentType; }
        set { lock (_lock) _currentType = value; }
    }

    public ITransport GetCurrent() => Get(CurrentType);

    /// <summary>The one instance of <paramref name="type"/> (aliases share it).</summary>
    public ITransport Get(TransportType type)
    {
        lock (_lock)
        {
            if (_instances.TryGetValue(type, out var transport)) return transport;
            if (!Factories.TryGetValue(type, out var create))
                throw new InvalidOperationException($"지원하지 않는 통신 방식입니다: {type}");
            return _instances[type] = create();
        }
    }

    public bool IsRegistered(TransportType type) => Factories.ContainsKey(type);
}
