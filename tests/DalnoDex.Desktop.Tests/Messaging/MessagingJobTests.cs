using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using DibdProtocol.Transport;
using MQTTnet;
using MQTTnet.Server;

namespace DalnoDex.Desktop.Tests.Messaging;

// Connect and echo test, a display message held by the board, and the legacy fallback of a category command —
// against the stand-in board over TCP on 127.0.0.1.
public sealed class MessagingJobTests : IDisposable
{
    private readonly BoardHost _link = new();

    public void Dispose() => _link.Dispose();

    // Job 1: connect over TCP and run the echo test (MainViewModel.ConnectAsync's path).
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

    [Fact]
    public async Task WrongPortFailsToConnectAndSendsNothing()
    {
        var result = await _link.ConnectAsync(s => s with { TcpPort = FreePort() });
        var resp = await _link.Get<MessageService>().SendHexAsync(HexCommand.ConnectTest, "0123456789"u8.ToArray());

        Assert.False(result.IsSuccess);                                   // MainViewModel: "연결 실패" toast, no echo test
        Assert.Contains(_link.Get<LogService>().Logs, l => l.Level == LogLevel.Error && l.Message.StartsWith("연결 실패"));
        Assert.False(resp.IsSuccess);                                     // a send on the dead link is a failure, not a throw
        Assert.Equal(FactoryResetOutcome.SendFailed, MessageService.ClassifyFromSendFailure(resp.Error));
    }

    // MQTT chosen on 통신 (its radio sets ConnectType, MqttSettingWindow the broker and the board's MAC): 연결 goes through a
    // broker on 127.0.0.1 to the board, here the stand-in behind a relay on the board's topics.
    [Fact]
    public async Task MqttChosenInSettingsReachesTheBoardThroughTheBroker()
    {
        int port = FreePort();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        var boardLink = new TransportRegistry().Get(TransportType.Tcp);
        await boardLink.ConnectAsync(new ConnectionInfo { Host = "127.0.0.1", Port = _link.Board.TcpPort });
        using var relay = new MqttClientFactory().CreateMqttClient();
        relay.ApplicationMessageReceivedAsync += async e =>
        {
            var reply = await boardLink.SendAndReceiveAsync(e.ApplicationMessage.Payload.ToArray(), TimeSpan.FromSeconds(1));
            await relay.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("dibd/a1b2c3d4e5f6/tx").WithPayload(reply).Build());
        };
        await relay.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        await relay.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter("dibd/a1b2c3d4e5f6/rx").Build());

        var result = await _link.ConnectAsync(s => s with
        {
            ConnectType = TransportType.Mqtt, MqttBroker = "127.0.0.1", MqttPort = port, MqttMac = "A1:B2:C3:D4:E5:F6",
        });
        var echo = "0123456789"u8.ToArray();
        var resp = await _link.Get<MessageService>().SendHexAsync(HexCommand.ConnectTest, echo);

        Assert.True(result.IsSuccess, result.Error);
        Assert.True(resp.IsSuccess, resp.Error);
        Assert.Equal(echo, resp.Value!.Data);
        await _link.Get<ConnectionService>().DisconnectAsync();
        await boardLink.DisconnectAsync();
        await broker.StopAsync();
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Job 2: a display message for section 1 is held by the board.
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

    // Job 3: display speed J2 is unknown to the board → the legacy 54 goes out and succeeds.
    [Fact]
    public async Task UnsupportedCategoryFallsBackToLegacyCommand()
    {
        await _link.ConnectAsync();

        var r = await _link.Get<MessageService>().SendCommandWithFallbackAsync(_link.Get<ConnectionService>(), "J2", "54", "05", " 5", default, "표시속도");

        Assert.True(r.IsSuccess, r.Error);
        Assert.Equal(DispatchProtocol.Legacy, r.Value!.Protocol);
        Assert.True(r.Value.IsSuccess);
        Assert.Equal(" 5", _link.Board.Link.Settings["54"]);
        // the warm-up probe before the choice filled the connection's firmware cache from the board's info line
        Assert.Equal(new FirmwareVersion(4, 1, 5), _link.Get<ConnectionService>().DetectedFirmwareVersion);
        Assert.Equal(("DB520", "16C"), (_link.Get<ConnectionService>().DetectedBoardModel?.ToString(), _link.Get<ConnectionService>().DetectedBoardColorToken));
    }
}
