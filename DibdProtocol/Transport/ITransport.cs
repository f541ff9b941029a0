namespace DibdProtocol.Transport;

/// <summary>
/// One link to the board. Bytes go out as they are (framing is the caller's job).
/// A reply time-out gives an empty reply; <see cref="OperationCanceledException"/> comes only from the
/// caller's token; a broken or refused link throws <see cref="IOException"/>.
/// </summary>
public interface ITransport
{
    bool IsConnected { get; }
    Task ConnectAsync(ConnectionInfo info, CancellationToken ct = default);
    Task DisconnectAsync();
    Task SendAsync(byte[] data, CancellationToken ct = default);
    Task<byte[]> SendAndReceiveAsync(byte[] data, TimeSpan timeout, CancellationToken ct = default);
}
