using System.Net;
using System.Net.Sockets;
using DibdProtocol.Protocol;

namespace DibdProtocol.Transport;

/// <summary>
/// UDP to the board at <c>Host:Port</c> (UdpIp, port 5108). Replies come back to local port 5109, as the
/// program's dbNet services bind it; when 5109 is taken a free port is used. Unicast only: the socket's
/// broadcast option stays off. Only datagrams from the board's address count, and datagrams starting with
/// 0xDB (dbNet V2 management frames, which share port 5109) are left out.
/// </summary>
internal sealed class UdpTransport : TransportBase
{
    public const int ReplyPort = 5109;

    private Socket? _socket;
    private IPEndPoint? _target;
    private CancellationTokenSource? _stop;

    protected override Task OpenCoreAsync(ConnectionInfo info, CancellationToken ct)
    {
        if (!IPAddress.TryParse(info.Host, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException($"UDP 주소 형식이 올바르지 않습니다: {info.Host}", nameof(info));
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(new IPEndPoint(IPAddress.Any, ReplyPort));
        }
        catch (SocketException)
        {
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        var target = new IPEndPoint(address, info.Port);
        var replies = new ReplyCollector();
        var buffer = new byte[2048];
        _socket = socket;
        _target = target;
        _stop = new CancellationTokenSource();
        Replies = replies;
        _ = PumpAsync(async stop =>
        {
            SocketReceiveFromResult got;
            try
            {
                got = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), stop).ConfigureAwait(false);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                return true; // Windows reports an ICMP "port unreachable" here; the next datagram may still come
            }
            if (got.RemoteEndPoint is IPEndPoint from && from.Address.Equals(target.Address)
                && got.ReceivedBytes > 0 && buffer[0] != DibdNetV2Framer.Version)
            {
                replies.Append(buffer.AsSpan(0, got.ReceivedBytes));
            }
            return true;
        }, replies, "UDP 수신 오류", _stop.Token);
        return Task.CompletedTask;
    }

    protected override Task CloseCoreAsync()
    {
        _stop?.Cancel();
        _stop?.Dispose();
        _stop = null;
        _socket?.Dispose();
        _socket = null;
        return Task.CompletedTask;
    }

    protected override async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        var socket = _socket ?? throw new IOException("UDP 소켓이 열려 있지 않습니다.");
        await socket.SendToAsync(data, SocketFlags.None, _target!, ct).ConfigureAwait(false);
    }
}
