namespace DibdProtocol.Transport;

/// <summary>
/// Shared part of every link: one exchange at a time (the program shares one instance between
/// transfer sessions, timers and commands), stale input dropped before each request, and the reply rule of
/// <see cref="ReplyCollector"/>.
/// </summary>
internal abstract class TransportBase : ITransport
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Settings of the last successful <see cref="ConnectAsync"/>; null when disconnected.</summary>
    protected ConnectionInfo? Info { get; private set; }

    /// <summary>Collector of the connection that is open now (a new one per connection).</summary>
    protected ReplyCollector Replies { get; set; } = new();

    public virtual bool IsConnected => Info is not null;

    public async Task ConnectAsync(ConnectionInfo info, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Info = null;
            await CloseCoreAsync().ConfigureAwait(false);
            await OpenCoreAsync(info, ct).ConfigureAwait(false);
            Info = info;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Info = null;
            await CloseCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task SendAsync(byte[] data, CancellationToken ct = default) => RunAsync(data, null, ct);

    public Task<byte[]> SendAndReceiveAsync(byte[] data, TimeSpan timeout, CancellationToken ct = default)
        => RunAsync(data, timeout, ct);

    private async Task<byte[]> RunAsync(byte[] data, TimeSpan? timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(data);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var info = Info ?? throw new InvalidOperationException("연결되지 않았습니다 — 통신 설정에서 먼저 연결하세요.");
            return await ExchangeAsync(info, data, timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Sends <paramref name="data"/> and, when <paramref name="timeout"/> is given, waits for the reply.</summary>
    protected virtual async Task<byte[]> ExchangeAsync(ConnectionInfo info, byte[] data, TimeSpan? timeout, CancellationToken ct)
    {
        var replies = Replies;
        DiscardInput();
        await WriteAsync(data, ct).ConfigureAwait(false);
        if (timeout is not { } wait) return [];
        return await replies.CollectAsync(wait, ct).ConfigureAwait(false);
    }

    protected virtual void DiscardInput() => Replies.Clear();

    protected abstract Task OpenCoreAsync(ConnectionInfo info, CancellationToken ct);

    /// <summary>Closes whatever is open; safe to call when nothing is.</summary>
    protected abstract Task CloseCoreAsync();

    protected abstract Task WriteAsync(byte[] data, CancellationToken ct);

    /// <summary>Connect budget per attempt: three times the settings' response wait (at least 1 s).</summary>
    protected static TimeSpan ConnectBudget(ConnectionInfo info) => TimeSpan.FromMilliseconds(Math.Max(1000, info.ResponseLatencyMs * 3));

    /// <summary>Runs a background receive loop; a stop through <paramref name="stop"/> is not an error.</summary>
    protected static async Task PumpAsync(Func<CancellationToken, Task<bool>> receiveOnce, ReplyCollector replies, string lostMessage, CancellationToken stop)
    {
        try
        {
            while (await receiveOnce(stop).ConfigureAwait(false)) { }
            if (!stop.IsCancellationRequested) replies.Fault(new IOException(lostMessage));
        }
        catch (Exception) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            replies.Fault(new IOException($"{lostMessage}: {ex.Message}", ex));
        }
    }

    /// <summary>Reads a connected TCP board's stream into <paramref name="replies"/> until it closes or <paramref name="stop"/>.</summary>
    protected static Task PumpTcpAsync(System.Net.Sockets.TcpClient client, ReplyCollector replies, CancellationToken stop)
    {
        var stream = client.GetStream();
        var buffer = new byte[4096];
        return PumpAsync(async s =>
        {
            int n = await stream.ReadAsync(buffer, s).ConfigureAwait(false);
            replies.Append(buffer.AsSpan(0, n));
            return n > 0;
        }, replies, "보드가 TCP 연결을 끊었습니다", stop);
    }
}
