/*
 * Drives a serial port for request and reply. For each command, ExchangeAsync reuses an open port,
 * reopens one after a receive fault, or opens the port just for this command and closes it in a
 * finally. OpenPortAsync makes up to three open attempts. Once one succeeds, StartPump installs
 * the port, a fresh ReplyCollector and a stop token together, and starts a polling step that
 * copies arriving bytes into that collector. The pump, DiscardInput and CloseCoreAsync all lock on
 * the port object, so reading, discarding and disposing never overlap.
 */
using System.IO.Ports;

namespace DibdProtocol.Transport;

/// <summary>
/// Serial link, 8N1 at <c>BaudRate</c> on <c>PortName</c>; also the Bluetooth link (a Bluetooth serial COM port).
/// With <c>KeepOpen</c> the port stays open from connect to disconnect; without it, connect only keeps the
/// settings and each command opens the port, sends, reads the reply and closes it again
/// (<see cref="ITransport.IsConnected"/> then means "configured").
/// An open retries a busy port after 500 and 1000 ms, and drops what the board sent at boot
/// (AVR boards reset on a DTR change).
/// </summary>
internal sealed class SerialTransport : TransportBase
{
    /// <summary>
    /// The leading 0 makes the first attempt immediate, so a busy port is tried three times over
    /// about 1.5 s.
    /// </summary>
    private static readonly int[] OpenRetryDelaysMs = [0, 500, 1000];
    private const int PollMs = 10;

    private SerialPort? _port;
    private CancellationTokenSource? _stop;

    protected override async Task OpenCoreAsync(ConnectionInfo info, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(info.PortName))
            throw new ArgumentException("시리얼 포트가 선택되지 않았습니다.", nameof(info));
        if (info.KeepOpen) await OpenPortAsync(info, ct).ConfigureAwait(false);
    }

    protected override async Task<byte[]> ExchangeAsync(ConnectionInfo info, byte[] data, TimeSpan? timeout, CancellationToken ct)
    {
        // A collector faulted by the pump means the port is broken, so the port is closed here
        // and, with KeepOpen, reopened on the next line.
        if (_port is not null && Replies.IsFaulted) await CloseCoreAsync().ConfigureAwait(false);
        if (_port is null && info.KeepOpen) await OpenPortAsync(info, ct).ConfigureAwait(false);
        if (_port is not null) return await base.ExchangeAsync(info, data, timeout, ct).ConfigureAwait(false);
        await OpenPortAsync(info, ct).ConfigureAwait(false);
        try
        {
            return await base.ExchangeAsync(info, data, timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            await CloseCoreAsync().ConfigureAwait(false);
        }
    }

    private async Task OpenPortAsync(ConnectionInfo info, CancellationToken ct)
    {
        Exception? last = null;
        foreach (int delay in OpenRetryDelaysMs)
        {
            if (delay > 0) await Task.Delay(delay, ct).ConfigureAwait(false);
            var port = new SerialPort(info.PortName, info.BaudRate, Parity.None, 8, StopBits.One)
            {
                DtrEnable = info.DtrEnable,
                RtsEnable = info.RtsEnable,
                ReadTimeout = 500,
                WriteTimeout = 1000,
            };
            try
            {
                port.Open();
                // Drops what the board sent at boot, before any request goes out.
                port.DiscardInBuffer();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only these two exceptions count as a busy port; the port is disposed before the
                // next try.
                port.Dispose();
                last = ex;
                continue;
            }
            StartPump(port);
            return;
        }
        throw new IOException($"시리얼 포트 열기 실패 ({info.PortName}): {last!.Message}", last);
    }

    private void StartPump(SerialPort port)
    {
        var replies = new ReplyCollector();
        // One buffer serves the single pump of this port, and each step copies at most 4096 bytes
        // into the collector.
        var buffer = new byte[4096];
        _port = port;
        _stop = new CancellationTokenSource();
        Replies = replies;
        _ = PumpAsync(async stop =>
        {
            lock (port)
            {
                int available = port.BytesToRead;
                if (available > 0)
                {
                    int n = port.Read(buffer, 0, Math.Min(available, buffer.Length));
                    replies.Append(buffer.AsSpan(0, n));
                    return true;
                }
            }
            // With nothing waiting, the step sleeps 10 ms; the stop token cancels this delay when
            // the port closes.
            await Task.Delay(PollMs, stop).ConfigureAwait(false);
            return true;
        }, replies, "시리얼 포트 수신 오류", _stop.Token);
    }

    protected override void DiscardInput()
    {
        if (_port is { } port)
        {
            lock (port) port.DiscardInBuffer();
        }
        base.DiscardInput();
    }

    protected override Task CloseCoreAsync()
    {
        _stop?.Cancel();
        _stop?.Dispose();
        _stop = null;
        if (_port is { } port)
        {
            // Disposing under the lock waits for a Read already in progress to finish.
            lock (port) port.Dispose();
            _port = null;
        }
        return Task.CompletedTask;
    }

    protected override Task WriteAsync(byte[] data, CancellationToken ct)
    {
        var port = _port ?? throw new IOException("시리얼 포트가 열려 있지 않습니다.");
        ct.ThrowIfCancellationRequested();
        try
        {
            port.Write(data, 0, data.Length);
        }
        catch (InvalidOperationException ex)
        {
            // A closed port surfaces as IOException, the link error that ITransport promises.
            throw new IOException($"시리얼 포트가 닫혔습니다: {ex.Message}", ex);
        }
        return Task.CompletedTask;
    }
}
