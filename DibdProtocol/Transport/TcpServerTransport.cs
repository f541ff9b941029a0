/*
 * Runs a TCP listener that boards dial into. OpenCoreAsync starts the listener and an accept loop;
 * the loop gives each new board a fresh ReplyCollector and a receive pump, and swaps out the
 * previous board under _clientLock. ExchangeAsync waits for a board before handing over to the
 * base exchange, and WriteAsync writes to whichever board is current. CloseCoreAsync cancels the
 * stop token, stops the listener and drops the board.
 */
using System.Net;
using System.Net.Sockets;

namespace DibdProtocol.Transport;

/// <summary>
/// TCP server mode: the PC listens on <c>Host:Port</c> (ServerTcpAddr:ServerTcpPort) and the board connects.
/// One board at a time: a newly connected board replaces the previous one. A command with no board attached
/// waits for one up to its reply time-out (the response wait for a send without reply), then fails.
/// <see cref="ITransport.IsConnected"/> means the listener runs.
/// </summary>
internal sealed class TcpServerTransport : TransportBase
{
    private const int ClientPollMs = 20;

    private readonly object _clientLock = new();
    private TcpListener? _listener;
    private TcpClient? _client;
    private CancellationTokenSource? _stop;

    protected override Task OpenCoreAsync(ConnectionInfo info, CancellationToken ct)
    {
        // A blank host listens on every IPv4 interface; a host name is rejected because only
        // literal addresses parse.
        var host = string.IsNullOrWhiteSpace(info.Host) ? "0.0.0.0" : info.Host;
        if (!IPAddress.TryParse(host, out var address))
            throw new ArgumentException($"TCP 서버 주소 형식이 올바르지 않습니다: {host}", nameof(info));
        var listener = new TcpListener(address, info.Port);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            listener.Dispose();
            throw new IOException($"TCP 서버 Listen 실패 ({host}:{info.Port}): {ex.Message}", ex);
        }
        _listener = listener;
        _stop = new CancellationTokenSource();
        _ = AcceptLoopAsync(listener, _stop.Token);
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop).ConfigureAwait(false);
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                // Stopping the listener makes the pending accept fail; with stop already cancelled
                // this ends the loop, while other socket errors only move on to the next accept.
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            client.NoDelay = true;
            // A new collector per board keeps bytes from the replaced board out of the next reply.
            var replies = new ReplyCollector();
            lock (_clientLock)
            {
                _client?.Dispose();
                _client = client;
                Replies = replies;
            }
            _ = PumpTcpAsync(client, replies, stop);
        }
    }

    protected override Task CloseCoreAsync()
    {
        // Cancelling before Stop lets the accept loop see the stop request when its accept fails.
        _stop?.Cancel();
        _stop?.Dispose();
        _stop = null;
        _listener?.Stop();
        _listener?.Dispose();
        _listener = null;
        lock (_clientLock)
        {
            _client?.Dispose();
            _client = null;
        }
        return Task.CompletedTask;
    }

    protected override async Task<byte[]> ExchangeAsync(ConnectionInfo info, byte[] data, TimeSpan? timeout, CancellationToken ct)
    {
        // With no timeout given, the wait for a board is ResponseLatencyMs, for example 1000 ms;
        // the same timeout value is passed on to the base exchange afterwards.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromMilliseconds(info.ResponseLatencyMs));
        while (true)
        {
            lock (_clientLock)
            {
                // A faulted collector means the board's link broke, so the loop keeps waiting for
                // a board to reconnect.
                if (_client is not null && !Replies.IsFaulted) break;
            }
            if (DateTime.UtcNow >= deadline)
                throw new IOException("연결된 보드 없음 — 보드가 이 PC의 TCP 서버에 접속하지 않았습니다.");
            await Task.Delay(ClientPollMs, ct).ConfigureAwait(false);
        }
        return await base.ExchangeAsync(info, data, timeout, ct).ConfigureAwait(false);
    }

    protected override async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        TcpClient client;
        // The current board is read under the lock, but the write itself runs outside it.
        lock (_clientLock) client = _client ?? throw new IOException("연결된 보드 없음");
        await client.GetStream().WriteAsync(data, ct).ConfigureAwait(false);
    }
}
