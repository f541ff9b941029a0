/*
 * Performs one request and response exchange on a serial port. It opens the port, retrying briefly
 * if the open fails, and writes the command. It collects reply bytes until a length, idle or
 * timeout condition ends the read, then closes and disposes the port. Each call opens its own
 * port, so nothing stays open between exchanges.
 */
using System.IO.Ports;

namespace DalnoDex.Desktop.Services;

public sealed class BleSerialClient
{
    /// <summary>
    /// These are the delays before each open attempt: the first is immediate, then 500 ms and 1000
    /// ms, giving three attempts over about 1.5 s.
    /// </summary>
    private static readonly int[] OpenRetryDelaysMs = { 0, 500, 1000 };

    public async Task<byte[]> SendAndReceiveAsync(
        string portName, byte[] command,
        int expectedMinLength,
        TimeSpan idleGap, TimeSpan timeout,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(portName))
            throw new InvalidOperationException("BLE COM 포트가 선택되지 않았습니다.");

        var port = await OpenWithRetryAsync(portName, ct).ConfigureAwait(false);

        try
        {
            port.Write(command, 0, command.Length);
            return await ReadRawAsync(port, expectedMinLength, idleGap, timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            try { port.Close(); } catch { }
            try { port.Dispose(); } catch { }
        }
    }

    private static async Task<SerialPort> OpenWithRetryAsync(string portName, CancellationToken ct)
    {
        Exception? lastError = null;
        // Only access-denied and I/O errors are retried, and after the last attempt the most
        // recent one is rethrown. Any other exception propagates at once.
        foreach (var delay in OpenRetryDelaysMs)
        {
            ct.ThrowIfCancellationRequested();
            if (delay > 0)
                await Task.Delay(delay, ct).ConfigureAwait(false);
            try
            {
                return OpenPort(portName);
            }
            catch (UnauthorizedAccessException ex)
            {
                lastError = ex;
            }
            catch (IOException ex)
            {
                lastError = ex;
            }
        }

        throw lastError ?? new IOException($"BLE 포트 {portName} 열기 실패");
    }

    private static SerialPort OpenPort(string portName)
    {
        var port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 200,
            WriteTimeout = 1000,
            DtrEnable = true,
            RtsEnable = true,
        };
        port.Open();
        // Bytes already buffered when the port opens are dropped so they are not taken as part of
        // the reply.
        port.DiscardInBuffer();
        return port;
    }

    private static async Task<byte[]> ReadRawAsync(
        SerialPort port, int expectedMinLength,
        TimeSpan idleGap, TimeSpan timeout, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buf = new byte[256];
        var deadline = DateTime.UtcNow + timeout;
        var lastRead = DateTime.UtcNow;

        // The read ends in one of three ways: once expectedMinLength bytes have arrived (only when
        // it is positive), once data has arrived and no byte has come for longer than idleGap, or
        // at the deadline. If nothing arrived, the result is an empty array. For example, with
        // expectedMinLength 0 and idleGap 100 ms, reading stops about 100 ms after the last byte.
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();

            if (port.BytesToRead > 0)
            {
                var n = port.Read(buf, 0, Math.Min(buf.Length, port.BytesToRead));
                if (n <= 0) continue;

                ms.Write(buf, 0, n);
                lastRead = DateTime.UtcNow;

                if (expectedMinLength > 0 && ms.Length >= expectedMinLength)
                    break;
                continue;
            }

            if (ms.Length > 0 && DateTime.UtcNow - lastRead > idleGap)
                break;

            // The loop polls every 20 ms instead of blocking on Read. Cancellation during the
            // delay throws.
            await Task.Delay(20, ct).ConfigureAwait(false);
        }

        return ms.ToArray();
    }
}
