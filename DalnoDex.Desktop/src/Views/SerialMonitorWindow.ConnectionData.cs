/*
 * Feeds received bytes into the window from whichever connection is open. Each read loop runs as a
 * background task, copies what it reads into an exactly sized array and hands it to
 * OnDataReceived. All the loops stop when the shared token is cancelled, and any other error is
 * written to the terminal through the dispatcher and ends the loop. The two static helpers convert
 * between text and space-separated hex using the window's EucKr encoding.
 */
using System.Net.Sockets;
using System.Text;

namespace DalnoDex.Desktop.Views;

// SerialMonitorWindow 부분 클래스 — 연결별 읽기 루프(시리얼, TCP client/server, UDP)와 바이트 변환 헬퍼.
public partial class SerialMonitorWindow
{
    /// <summary>
    /// Polls instead of blocking: it reads only when BytesToRead reports pending bytes and
    /// otherwise waits 10 ms, so the loop notices a closed port or a cancelled token between
    /// checks.
    /// </summary>
    private async Task SerialReadLoop(CancellationToken ct)
    {
        byte[] buf = new byte[4096];
        while (!ct.IsCancellationRequested && _serial?.IsOpen == true)
        {
            try
            {
                if (_serial.BytesToRead > 0)
                {
                    int n = await _serial.BaseStream.ReadAsync(buf, ct);
                    if (n > 0)
                    {
                        // OnDataReceived formats the whole array, so with n = 5 only those 5 bytes
                        // are copied out of the 4096-byte buffer rather than passing stale bytes
                        // along.
                        var data = new byte[n];
                        Array.Copy(buf, data, n);
                        OnDataReceived(data);
                    }
                }
                else
                {
                    await Task.Delay(10, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from Disconnect and ends the loop silently; any other
                // exception is reported once and also ends it.
                break;
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => AppendText($"오류: {ex.Message}"));
                break;
            }
        }
    }

    private async Task TcpReadLoop(NetworkStream stream, CancellationToken ct)
    {
        byte[] buf = new byte[4096];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                int n = await stream.ReadAsync(buf, ct);
                // A read of 0 means the peer closed the connection, so the loop ends.
                if (n == 0) break;
                var data = new byte[n];
                Array.Copy(buf, data, n);
                OnDataReceived(data);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => AppendText($"오류: {ex.Message}"));
                break;
            }
        }
    }

    private async Task TcpServerLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _tcpServer != null)
        {
            try
            {
                // Serves one client at a time: the next accept happens only after this client's
                // read loop has finished.
                var client = await _tcpServer.AcceptTcpClientAsync(ct);
                // Publishing the client and stream lets WriteData send to this client while it
                // stays connected.
                _tcpServerClient = client;
                var stream = client.GetStream();
                _tcpServerStream = stream;

                var ep = client.Client.RemoteEndPoint?.ToString() ?? "";
                Dispatcher.Invoke(() =>
                {
                    AppendText($"--- Client connected: {ep} ---");
                });

                var buf = new byte[4096];
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        int n = await stream.ReadAsync(buf, ct);
                        if (n == 0) break;
                        var data = new byte[n];
                        Array.Copy(buf, data, n);
                        OnDataReceived(data);
                    }
                }
                catch (Exception readEx) when (readEx is not OperationCanceledException)
                {
                    Dispatcher.Invoke(() => AppendText($"오류: {readEx.Message}"));
                }

                Dispatcher.Invoke(() =>
                {
                    AppendText($"--- Client disconnected: {ep} ---");
                });
                client.Dispose();
                // Clearing the fields stops WriteData from using the closed stream.
                _tcpServerStream = null;
                _tcpServerClient = null;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => AppendText($"오류: {ex.Message}"));
                break;
            }
        }
    }

    private async Task UdpReadLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _udpClient != null)
        {
            try
            {
                var result = await _udpClient.ReceiveAsync(ct);
                // Each datagram already arrives in its own exactly sized buffer, so no copy is
                // made.
                OnDataReceived(result.Buffer);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => AppendText($"오류: {ex.Message}"));
                break;
            }
        }
    }

    internal static string? ConvertAsciiToHex(string asciiText)
    {
        if (string.IsNullOrEmpty(asciiText)) return null;
        var bytes = EucKr.GetBytes(asciiText);
        // Example: "AB" encodes to 0x41 0x42, BitConverter gives "41-42", and the result is "41
        // 42".
        return BitConverter.ToString(bytes).Replace("-", " ");
    }

    internal static string? ConvertHexToAscii(string hexText)
    {
        if (string.IsNullOrEmpty(hexText)) return null;
        var clean = hexText.Replace(" ", "").Replace("\r", "").Replace("\n", "");
        // An odd digit count gets a trailing zero: "ABC" becomes "ABC0", giving bytes 0xAB 0xC0.
        // Characters that are not hex digits make FromHexString throw to the caller.
        if (clean.Length % 2 != 0) clean += "0";
        var bytes = Convert.FromHexString(clean);
        return EucKr.GetString(bytes);
    }
}
