// Part of the stand-in board (see VirtualBoard.cs): its MQTT side. Given a broker on this machine (127.0.0.1) and the
// board's MAC, it takes the requests the program publishes on the MAC's request topic and publishes the replies on the
// reply topic — the same handler and answers as over TCP (HostLink.Receive). The topics are the program's (MqttTransport).
using System.Buffers;
using System.Net;
using DibdProtocol.Transport;
using MQTTnet;

namespace DalnoDex.Stubs;

public sealed class MqttLink : IDisposable
{
    private readonly HostLink _link;
    private readonly List<byte> _pending = new();
    private IMqttClient? _client;

    public MqttLink(HostLink link) => _link = link;

    /// <summary>Connects to the broker and subscribes to the board's request topic. Only a loopback broker is taken.</summary>
    public async Task StartAsync(string broker, int port, string mac, CancellationToken ct = default)
    {
        if (broker != "localhost" && !(IPAddress.TryParse(broker, out var ip) && IPAddress.IsLoopback(ip)))
            throw new ArgumentException($"브로커는 이 컴퓨터(127.0.0.1)여야 합니다: {broker}", nameof(broker));
        var (request, reply) = MqttTransport.TopicsFor(mac);
        var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += async e =>
        {
            if (e.ApplicationMessage.Topic != request) return;
            byte[] answer;
            lock (_pending) answer = _link.Receive(_pending, e.ApplicationMessage.Payload.ToArray());
            if (answer.Length > 0)
                await client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(reply).WithPayload(answer).Build()).ConfigureAwait(false);
        };
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(broker, port)
            .WithClientId("VirtualBoard-" + request.Split('/')[1]).WithCleanSession().Build(), ct).ConfigureAwait(false);
        await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(request).Build(), ct).ConfigureAwait(false);
        _client = client;
    }

    public void Dispose()
    {
        _client?.Dispose();
        _client = null;
    }
}
