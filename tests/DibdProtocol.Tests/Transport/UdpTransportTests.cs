/*
 * Sends a request to a UdpClient acting as the board and checks which of its answering datagrams
 * make up the reply.
 */
using System.Net;
using System.Net.Sockets;
using DibdProtocol.Transport;
using static DibdProtocol.Tests.Transport.Loopback;

namespace DibdProtocol.Tests.Transport;

public class UdpTransportTests
{
    [Fact]
    public async Task BoardReplyArrivesAndDbNetV2DatagramsAreLeftOut()
    {
        using var board = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var transport = new TransportRegistry().Get(TransportType.UDP);
        await transport.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = ((IPEndPoint)board.Client.LocalEndPoint!).Port });
        var answer = Task.Run(async () =>
        {
            var got = await board.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(Request, got.Buffer);
            // A datagram starting with 0xDB is the DbNetV2 kind from the test name, and it must
            // not appear in the reply.
            await board.SendAsync(new byte[] { 0xDB, 0x05, 0x01 }, got.RemoteEndPoint);
            await board.SendAsync("PONG"u8.ToArray(), got.RemoteEndPoint); // no frame: ends on the idle gap,
            // 400 ms is longer than the idle gap that closes the reply, so LATE arrives after the
            // reply has ended.
            await Task.Delay(400);
            await board.SendAsync("LATE"u8.ToArray(), got.RemoteEndPoint); // so this is not part of it
        });

        var reply = await transport.SendAndReceiveAsync(Request, ReplyWait);
        await answer;
        // The 0xDB datagram and LATE are both excluded, leaving only PONG.
        Assert.Equal("PONG"u8.ToArray(), reply);
        await transport.DisconnectAsync();
    }
}
