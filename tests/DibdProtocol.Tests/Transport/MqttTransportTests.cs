/*
 * Runs an MQTTnet broker on a free loopback port with a client acting as the board. It checks that
 * the MQTT transport publishes a request on the rx topic derived from the configured MAC and takes
 * the board's answer from the tx topic. Missing or malformed MACs must be refused at connect.
 */
using System.Buffers;
using System.Net;
using DibdProtocol.Transport;
using MQTTnet;
using MQTTnet.Server;
using static DibdProtocol.Tests.Transport.Loopback;

namespace DibdProtocol.Tests.Transport;

public class MqttTransportTests
{
    [Fact]
    public async Task BoardAnswersOnTheTopicsOfItsMac()
    {
        int port = FreeTcpPort();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();

        using var board = new MqttClientFactory().CreateMqttClient();
        byte[]? received = null;
        // The handler records the request and answers on the tx topic at once, so the reply
        // arrives while SendAndReceiveAsync is still waiting.
        board.ApplicationMessageReceivedAsync += async e =>
        {
            received = e.ApplicationMessage.Payload.ToArray();
            await board.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("dibd/a1b2c3d4e5f6/tx").WithPayload(Reply).Build());
        };
        await board.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        // In the topics the MAC appears as lowercase hex without colons: A1:B2:C3:D4:E5:F6 becomes
        // a1b2c3d4e5f6.
        await board.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter("dibd/a1b2c3d4e5f6/rx").Build());

        var transport = new TransportRegistry().Get(TransportType.MQTT);
        await transport.ConnectAsync(new ConnectionInfo { MqttBroker = "127.0.0.1", MqttPort = port, MqttMac = "A1:B2:C3:D4:E5:F6" });
        Assert.Equal(Reply, await transport.SendAndReceiveAsync(Request, ReplyWait));
        Assert.Equal(Request, received);

        await transport.DisconnectAsync();
        await broker.StopAsync();
    }

    /// <summary>
    /// The cases are an empty MAC, a three-octet one and one with the non-hex G; each must throw
    /// ArgumentException, and no broker listens on the port given.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("A1:B2:C3")]
    [InlineData("G1:B2:C3:D4:E5:F6")]
    public async Task ConnectRefusesAMissingOrBadMac(string mac)
        => await Assert.ThrowsAsync<ArgumentException>(() => new TransportRegistry().Get(TransportType.Mqtt)
            .ConnectAsync(new ConnectionInfo { MqttBroker = "127.0.0.1", MqttPort = FreeTcpPort(), MqttMac = mac }));
}
