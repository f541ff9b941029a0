using System.Net;
using System.Text;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Stubs;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using DibdProtocol.Transport;
using MQTTnet.Server;

namespace DalnoDex.Desktop.Tests.Messaging;

// Connect and echo test (over TCP, and over MQTT as chosen on 통신), a display message held by the board, and the
// legacy fallback of a category command — against the stand-in board on 127.0.0.1.
public sealed class MessagingJobTests : IDisposable
{
    private readonly BoardHost _link = new();

    public void Dispose() => _link.Dispose();

    // Connect over TCP and run the echo test (MainViewModel.ConnectAsync's path).
    [Fact]
    public async Task ConnectAndEchoTestComesBackEqual()
    {
        Assert.True((await _link.ConnectAsync()).IsSuccess);
        var echo = "0123456789"u8.ToArray();

        var resp = await _link.Get<MessageService>().SendHexAsync(HexCommand.ConnectTest, echo);

        Assert.True(resp.IsSuccess, resp.Error);
        Assert.Equal(echo, resp.Value!.Data);
        Assert.Equal("TCP 127.0.0.1:" + _link.Board.TcpPort, MessageService.GetPortInfo(_link.Get<SettingService>().Current));
    }

    // Over MQTT: the stand-in answers on its MAC's topics through a broker on 127.0.0.1 (MQTTnet.Server here,
    // Debian's mosquitto for a user), and reads come from the same board state as over TCP.
    [Fact]
    public async Task ConnectAndEchoOverMqtt()
    {
        int port = VirtualBoard.FreeLoopbackPort();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        await _link.Board.StartMqttAsync("127.0.0.1", port, "A1:B2:C3:D4:E5:F6");

        var connected = await _link.ConnectAsync(s => s with
        {
            ConnectType = TransportType.Mqtt, MqttBroker = "127.0.0.1", MqttPort = port, MqttMac = "a1-b2-c3-d4-e5-f6",
        });
        var echo = "0123456789"u8.ToArray();
        var resp = await _link.Get<MessageService>().SendHexAsync(HexCommand.ConnectTest, echo);
        var info = await _link.Get<FirmwareService>().ReadFirmwareInfoAsync(isAscii: true);

        Assert.True(connected.IsSuccess, connected.Error);
        Assert.Equal(echo, resp.Value?.Data);
        Assert.Equal("0 " + _link.Board.State.FirmwareInfoLine, info);
        await _link.Get<ConnectionService>().DisconnectAsync();
        await broker.StopAsync();
    }

    [Fact]
    public async Task WrongPortFailsToConnectAndSendsNothing()
    {
        int closedPort = VirtualBoard.FreeLoopbackPort();

        var result = await _link.ConnectAsync(s => s with { TcpPort = closedPort });
        var resp = await _link.Get<MessageService>().SendHexAsync(HexCommand.ConnectTest, "0123456789"u8.ToArray());

        Assert.False(result.IsSuccess);                                   // MainViewModel: "연결 실패" toast, no echo test
        Assert.Contains(_link.Get<LogService>().Logs, l => l.Level == LogLevel.Error && l.Message.StartsWith("연결 실패"));
        Assert.False(resp.IsSuccess);                                     // a send on the dead link is a failure, not a throw
        Assert.Equal(FactoryResetOutcome.SendFailed, MessageService.ClassifyFromSendFailure(resp.Error));
    }

    // A display message for section 1 is held by the board.
    [Fact]
    public async Task DisplayMessageReachesTheBoardSection()
    {
        await _link.ConnectAsync();
        var header = new DisplayMessageHeader(0, 1, 99, 1, CharCode.EucKr, 3, 1, 1, 0, 20, 2, 0, 0, 0, 0, 0);
        var spec = new DisplayMessageSpec(header, new TextRun("안녕 LED", null, 3, 0), FontGroup.Group0);

        var resp = await _link.Get<MessageService>().SendHexAsync(HexCommand.DisplayMessage, MessagePayloadBuilder.Build(spec));

        Assert.True(resp.IsSuccess, resp.Error);
        Assert.Equal("안녕 LED", _link.Board.Snapshot().Sections[1].Run.Text);
    }

    // Display speed goes out as the category command J2 the board's firmware has, and the board keeps it.
    [Fact]
    public async Task CategoryCommandOfTheBoardsFirmwareIsKept()
    {
        await _link.ConnectAsync();

        var r = await _link.Get<MessageService>().SendCommandWithFallbackAsync(_link.Get<ConnectionService>(), "J2", "54", "05", " 5", default, "표시속도");

        Assert.True(r.IsSuccess, r.Error);
        Assert.Equal(DispatchProtocol.Category, r.Value!.Protocol);
        Assert.True(r.Value.IsSuccess);
        Assert.Equal("05", _link.Board.State.Settings["J2"]);
        // the warm-up probe before the choice filled the connection's firmware cache from the board's info line
        Assert.Equal(new FirmwareVersion(4, 1, 5), _link.Get<ConnectionService>().DetectedFirmwareVersion);
        Assert.Equal(("DB520", "16C"), (_link.Get<ConnectionService>().DetectedBoardModel?.ToString(), _link.Get<ConnectionService>().DetectedBoardColorToken));
    }
}
