using System.Buffers;
using MQTTnet;

namespace DibdProtocol.Transport;

/// <summary>
/// MQTT link through a broker (<c>MqttBroker:MqttPort</c>, optional user name and password).
/// Topic rule, chosen once from the board's MAC (12 hex digits, lower case, no separators, e.g. "a1b2c3d4e5f6"):
/// the PC publishes each packet, as raw bytes, to <c>dibd/{mac}/rx</c> (what the board receives), and the
/// board answers on <c>dibd/{mac}/tx</c> (what the board transmits), which the PC subscribes to. QoS 0.
/// </summary>
internal sealed class MqttTransport : TransportBase
{
    private IMqttClient? _client;
    private string _requestTopic = "";

    public override bool IsConnected => base.IsConnected && _client?.IsConnected == true;

    /// <summary>The topic pair of <paramref name="mac"/>, or an error when it is no MAC.</summary>
    public static (string Request, string Reply) TopicsFor(string mac)
    {
        var hex = new string((mac ?? "").Where(char.IsAsciiHexDigit).ToArray()).ToLowerInvariant();
        var separatorsOnly = (mac ?? "").All(c => char.IsAsciiHexDigit(c) || c is ':' or '-' or '.' or ' ');
        if (hex.Length != 12 || !separatorsOnly)
            throw new ArgumentException($"MQTT MAC 주소 형식이 올바르지 않습니다: '{mac}'", nameof(mac));
        return ($"dibd/{hex}/rx", $"dibd/{hex}/tx");
    }

    protected override async Task OpenCoreAsync(ConnectionInfo info, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(info.MqttBroker))
            throw new ArgumentException("MQTT 브로커 주소가 비어 있습니다.", nameof(info));
        var (request, reply) = TopicsFor(info.MqttMac);

        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(info.MqttBroker, info.MqttPort)
            .WithClientId($"DalnoDex-{Guid.NewGuid():N}")
            .WithCleanSession()
            .WithTimeout(ConnectBudget(info));
        if (!string.IsNullOrEmpty(info.MqttUsername))
            builder = builder.WithCredentials(info.MqttUsername, info.MqttPassword);

        var replies = new ReplyCollector();
        var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += e =>
        {
            if (e.ApplicationMessage.Topic == reply) replies.Append(e.ApplicationMessage.Payload.ToArray());
            return Task.CompletedTask;
        };
        client.DisconnectedAsync += e =>
        {
            if (e.ClientWasConnected) replies.Fault(new IOException("MQTT 브로커 연결이 끊어졌습니다"));
            return Task.CompletedTask;
        };

        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(ConnectBudget(info));
        try
        {
            await client.ConnectAsync(builder.Build(), budget.Token).ConfigureAwait(false);
            await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(reply).Build(), budget.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            client.Dispose();
            throw new IOException($"MQTT 연결 실패 ({info.MqttBroker}:{info.MqttPort}): {ex.Message}", ex);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        _client = client;
        _requestTopic = request;
        Replies = replies;
    }

    protected override async Task CloseCoreAsync()
    {
        if (_client is not { } client) return;
        _client = null;
        try
        {
            if (client.IsConnected) await client.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // the broker is gone already; nothing left to close
        }
        client.Dispose();
    }

    protected override async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        var client = _client ?? throw new IOException("MQTT 브로커에 연결되어 있지 않습니다.");
        var message = new MqttApplicationMessageBuilder().WithTopic(_requestTopic).WithPayload(data).Build();
        try
        {
            await client.PublishAsync(message, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new IOException($"MQTT 전송 실패: {ex.Message}", ex);
        }
    }
}
