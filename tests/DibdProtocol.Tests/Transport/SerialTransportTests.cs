/*
 * Over a socat pty pair, the board side reads the request and writes the reply while the transport
 * sends and waits. The exchange runs once as Serial, opening the port per command, and once as
 * Bluetooth, with the port kept open.
 */
using System.IO.Ports;
using DibdProtocol.Transport;
using static DibdProtocol.Tests.Transport.Loopback;

namespace DibdProtocol.Tests.Transport;

public class SerialTransportTests
{
    [SocatTheory]
    [InlineData(TransportType.Serial, false)] // port opens for the command only
    [InlineData(TransportType.Bluetooth, true)] // Bluetooth serial COM port, kept open
    public async Task ExchangeOverPseudoTerminalPair(TransportType type, bool keepOpen)
    {
        using var pair = await SocatPair.StartAsync();
        using var board = new SerialPort(pair.BoardPath, 115200) { DtrEnable = false, RtsEnable = false };
        board.Open();
        // The board runs on its own task so it can answer while SendAndReceiveAsync waits;
        // awaiting it afterwards surfaces its assertion.
        var answer = Task.Run(async () =>
        {
            Assert.Equal(Request, await ReadExactlyAsync(board.BaseStream, Request.Length));
            board.Write(Reply, 0, Reply.Length);
        });

        var transport = new TransportRegistry().Get(type);
        // DTR and RTS are off on both ends, matching the board port opened above.
        await transport.ConnectAsync(new ConnectionInfo { PortName = pair.HostPath, KeepOpen = keepOpen, DtrEnable = false, RtsEnable = false });
        Assert.True(transport.IsConnected);
        Assert.Equal(Reply, await transport.SendAndReceiveAsync(Request, ReplyWait));
        await answer;
        await transport.DisconnectAsync();
    }
}
