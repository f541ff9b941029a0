using System.Net;
using System.Net.Sockets;
using System.Text;
using DibdProtocol.Transport;
using static DibdProtocol.Tests.Transport.Loopback;

namespace DibdProtocol.Tests.Transport;

public class TcpTransportTests
{
    /// <summary>
    /// Three accepts serve two sends. Round 0 drops the link unanswered. Round 1 answers the resent
    /// first request. Because each round closes its connection, the second send must reconnect as
    /// well.
    /// </summary>
    [Fact]
    public async Task ClientReconnectsWhenBoardDropsAndJoinsSplitReply()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var board = Task.Run(async () =>
        {
            for (int round = 0; round < 3; round++)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                Assert.Equal(Request, await ReadExactlyAsync(stream, Request.Length));
                if (round == 0) continue; // drops the link while the PC waits: reconnect and send again
                // The reply goes out in two writes 5 ms apart, so the transport must join the
                // pieces within its idle gap.
                await stream.WriteAsync(Reply.AsMemory(0, 5));
                await Task.Delay(5); // well inside the idle gap, even on a loaded machine
                await stream.WriteAsync(Reply.AsMemory(5));
            } // each round closes the connection
        });
        var transport = new TransportRegistry().Get(TransportType.TCP);
        await transport.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port });

        Assert.Equal(Reply, await transport.SendAndReceiveAsync(Request, ReplyWait));
        Assert.Equal(Reply, await transport.SendAndReceiveAsync(Request, ReplyWait));
        // Awaiting the board task brings its assertion failures into this test.
        await board;
        await transport.DisconnectAsync();
        Assert.False(transport.IsConnected);
    }

    /// <summary>
    /// A timeout with no reply is not an error: it yields an empty array. Caller cancellation, by
    /// contrast, propagates.
    /// </summary>
    [Fact]
    public async Task NoReplyGivesEmptyReplyWhileCallerCancelThrows()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The accepted client is held open but never writes.
        var accepted = listener.AcceptTcpClientAsync();
        var transport = new TransportRegistry().Get(TransportType.Tcp);
        await transport.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port });
        using var silentBoard = await accepted;

        Assert.Empty(await transport.SendAndReceiveAsync(Request, TimeSpan.FromMilliseconds(200)));
        // The token fires after 100 ms, long before the 10 s wait, so the throw comes from
        // cancellation and not from the timeout.
        using var cancel = new CancellationTokenSource(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => transport.SendAndReceiveAsync(Request, TimeSpan.FromSeconds(10), cancel.Token));
        await transport.DisconnectAsync();
    }

    [Fact]
    public async Task RefusedConnectionIsIOExceptionWithSocketCause()
    {
        // FreeTcpPort gives a port nobody listens on, so the connect is refused.
        var transport = new TransportRegistry().Get(TransportType.TcpIp);
        var error = await Assert.ThrowsAsync<IOException>(
            () => transport.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = FreeTcpPort() }));
        // The refusal surfaces as an IOException with the SocketException kept as the inner cause.
        Assert.Equal(SocketError.ConnectionRefused, Assert.IsType<SocketException>(error.InnerException).SocketErrorCode);
        Assert.False(transport.IsConnected);
    }

    [Fact]
    public async Task ServerTakesTheBoardThatConnects()
    {
        int port = FreeTcpPort();
        // In server mode ConnectAsync only listens. Sending before any board has connected throws
        // IOException.
        var transport = new TransportRegistry().Get(TransportType.TcpServer);
        await transport.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = port });
        await Assert.ThrowsAsync<IOException>(() => transport.SendAndReceiveAsync(Request, TimeSpan.FromMilliseconds(100)));

        using var board = new TcpClient();
        await board.ConnectAsync(IPAddress.Loopback, port);
        var answer = Task.Run(async () =>
        {
            Assert.Equal(Request, await ReadExactlyAsync(board.GetStream(), Request.Length));
            await board.GetStream().WriteAsync("![00OK!]"u8.ToArray());
        });
        var reply = await transport.SendAndReceiveAsync(Request, ReplyWait);
        await answer;
        Assert.Equal("![00OK!]", Encoding.ASCII.GetString(reply));
        await transport.DisconnectAsync();
    }
}
