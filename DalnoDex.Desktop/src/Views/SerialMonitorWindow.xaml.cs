/*
 * Runs a terminal-style monitor that connects to one serial port, TCP client, TCP server or UDP
 * endpoint at a time, chosen by radio buttons. A connect method opens the link, creates the shared
 * _readCts and starts the matching read loop. Received bytes come back through OnDataReceived and
 * AppendText, both marshalled to the UI thread. DataSendWindow sends through WriteData and logs
 * through LogTx. Disconnect cancels the token, closes every resource and clears the fields that
 * WriteData checks. Settings are read from a JSON file on Loaded and merged back into that file on
 * Closing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using DalnoDex.Desktop.Services;
using ToastType = DalnoDex.Desktop.Services.ToastType;
namespace DalnoDex.Desktop.Views;

public partial class SerialMonitorWindow : Window
{
    // ── 연결 ──
    private SerialPort? _serial;
    /// <summary>
    /// Only the fields for the active connection type are set; WriteData picks its target by
    /// testing them in turn.
    /// </summary>
    private TcpClient? _tcpClient;
    private NetworkStream? _tcpStream;
    private TcpListener? _tcpServer;
    private TcpClient? _tcpServerClient;
    private NetworkStream? _tcpServerStream;
    private UdpClient? _udpClient;
    private IPEndPoint? _udpRemote;
    /// <summary>
    /// One token shared by whichever read loop is running; Disconnect cancels it, disposes it and
    /// sets the field to null.
    /// </summary>
    private CancellationTokenSource? _readCts;
    /// <summary>
    /// DataSendWindow also reads this flag, through IsConnectedProvider.
    /// </summary>
    private bool _isConnected;

    // ── 별도 전송창 ──
    private DataSendWindow? _dataSendWindow;

    // EUC-KR로 디스플레이 (한글 깨짐 방지)
    private static readonly Encoding EucKr;

    static SerialMonitorWindow()
    {
        // Code-page encodings are not built into .NET by default, so GetEncoding would throw
        // unless this provider is registered first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        EucKr = Encoding.GetEncoding(51949);
    }

    public SerialMonitorWindow()
    {
        InitializeComponent();
        RefreshPorts();
        RefreshLocalIPs();
        // Settings are applied on Loaded, after the controls created by InitializeComponent exist.
        Loaded += (_, _) => { LoadSettings(); };
        // On close, the window saves its own settings, lets the send window save and close, and
        // then releases the connection.
        Closing += (_, _) =>
        {
            SaveSettings();
            if (_dataSendWindow is not null)
            {
                _dataSendWindow.SaveSendSettings();
                _dataSendWindow.Close();
            }
            Disconnect();
        };
    }

    // ════════════════════════════════════════════════════════════════
    //  데이터 전송창
    // ════════════════════════════════════════════════════════════════
    private void OnOpenDataSend(object sender, RoutedEventArgs e)
    {
        // Only one send window exists at a time; a second click brings the open one to the front.
        if (_dataSendWindow is not null)
        {
            _dataSendWindow.Activate();
            return;
        }

        _dataSendWindow = new DataSendWindow
        {
            Owner = this,
            WriteDataCallback = WriteData,
            IsConnectedProvider = () => _isConnected,
            AppendTxCallback = LogTx,
        };
        // Clearing the field on Closed lets a fresh send window be opened later.
        _dataSendWindow.Closed += (_, _) => _dataSendWindow = null;
        _dataSendWindow.Show();
    }

    // ════════════════════════════════════════════════════════════════
    //  연결 토글
    // ════════════════════════════════════════════════════════════════
    private void OnToggleConnection(object sender, RoutedEventArgs e)
    {
        // The same button connects and disconnects, depending on _isConnected.
        if (_isConnected)
        {
            Disconnect();
            return;
        }
        if (rbSerial.IsChecked == true)
        {
            ConnectSerial();
        }
        else
        {
            ConnectNetwork();
        }
    }

    private void ConnectSerial()
    {
        var port = cmbMonPort.Text;
        if (string.IsNullOrEmpty(port))
        {
            ShowToast("포트를 선택해주세요.", ToastType.Warning);
            return;
        }

        var baudStr = (cmbMonBaud.SelectedItem as ComboBoxItem)?.Content?.ToString();
        // Falls back to 115200 when nothing is selected or the item text does not parse as a
        // number.
        int baud = int.TryParse(baudStr, out var b) ? b : 115200;

        try
        {
            AppendText($"Connecting to {port} (Baud: {baud})...");

            _serial = new SerialPort(port, baud, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 100,
                WriteTimeout = 1000,
                DtrEnable = true,
                RtsEnable = true,
            };
            _serial.Open();
            // AVR 보드는 DTR 토글로 리셋되므로, Open 직후 잔여 버퍼를 비워 부팅 메시지와 분리
            _serial.DiscardInBuffer();

            _readCts = new();
            // The loop runs on the thread pool and reads the port until Disconnect cancels the
            // token or closes the port.
            _ = Task.Run(() => SerialReadLoop(_readCts.Token));

            SetConnected(true);
            AppendText($"=== Connected to {port} ===");
            Title = $"시리얼 모니터 - Serial - {port} - Connected";
        }
        catch (Exception ex)
        {
            // Undoes any partial setup, so the fields are null again and a later attempt starts
            // from nothing.
            try { _serial?.Close(); } catch { }
            try { _serial?.Dispose(); } catch { }
            _serial = null;
            try { _readCts?.Dispose(); } catch { }
            _readCts = null;
            ShowToast($"시리얼 연결 실패: {ex.Message}", ToastType.Error);
        }
    }

    private void ConnectNetwork()
    {
        // The port must parse as an integer and lie in 1-65535; for example, "0" or "70000" is
        // rejected before any socket is created.
        if (!int.TryParse(txtNetPort.Text, out var port) || port < 1 || port > 65535)
        {
            ShowToast("포트 번호는 1-65535 사이의 숫자여야 합니다.", ToastType.Warning);
            return;
        }

        try
        {
            // Created before the branch so that whichever loop starts below receives this token.
            _readCts = new();
            string statusText;

            if (rbTcpClient2.IsChecked == true)
            {
                var ip = txtRemoteIP.Text;
                _tcpClient = new TcpClient();
                _tcpClient.Connect(ip, port);
                _tcpStream = _tcpClient.GetStream();
                _ = Task.Run(() => TcpReadLoop(_tcpStream, _readCts.Token));
                statusText = $"TCP Client - {ip}:{port}";
            }
            else if (rbTcpServer2.IsChecked == true)
            {
                var localIp = cmbLocalIP.Text;
                // IPAddress.Parse throws on text that is not an address, and the catch below turns
                // that into an error toast.
                _tcpServer = new TcpListener(IPAddress.Parse(localIp), port);
                _tcpServer.Start();
                _ = Task.Run(() => TcpServerLoop(_readCts.Token));
                statusText = $"TCP Server - {localIp}:{port}";
            }
            else // UDP
            {
                var localIp = cmbLocalIP.Text;
                // UDP binds locally to the chosen IP and port, and it sends to the remote IP on
                // the same port number.
                _udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse(localIp), port));
                _udpRemote = new IPEndPoint(IPAddress.Parse(txtRemoteIP.Text), port);
                _ = Task.Run(() => UdpReadLoop(_readCts.Token));
                statusText = $"UDP - {localIp}:{port}";
            }

            SetConnected(true);
            AppendText($"=== {statusText} ===");
            Title = $"시리얼 모니터 - {statusText}";
        }
        catch (Exception ex)
        {
            // A failure at any step closes whatever was opened so far and clears all the network
            // fields.
            try { _tcpStream?.Dispose(); } catch { }
            try { _tcpClient?.Close(); } catch { }
            try { _tcpServer?.Stop(); } catch { }
            try { _udpClient?.Close(); } catch { }
            _tcpStream = null;
            _tcpClient = null;
            _tcpServer = null;
            _udpClient = null;
            _udpRemote = null;
            try { _readCts?.Dispose(); } catch { }
            _readCts = null;
            ShowToast($"연결 실패: {ex.Message}", ToastType.Error);
        }
    }

    private void Disconnect()
    {
        // The token is cancelled before closing, so the loops treat the ending reads as
        // cancellation. Every resource is then closed, whether or not it was in use.
        _readCts?.Cancel();
        try { _readCts?.Dispose(); } catch { }
        _readCts = null;

        try { _serial?.Close(); } catch { }
        try { _tcpStream?.Dispose(); } catch { }
        try { _tcpClient?.Close(); } catch { }
        try { _tcpServerStream?.Dispose(); } catch { }
        try { _tcpServerClient?.Close(); } catch { }
        try { _tcpServer?.Stop(); } catch { }
        try { _udpClient?.Close(); } catch { }

        // Clearing the fields makes WriteData return 0 until the next connect.
        _serial = null;
        _tcpClient = null;
        _tcpStream = null;
        _tcpServer = null;
        _tcpServerClient = null;
        _tcpServerStream = null;
        _udpClient = null;

        // This also runs when nothing was connected, as it does from Closing, and the Disconnected
        // line is still logged.
        SetConnected(false);
        AppendText("=== Disconnected ===");
        Title = "시리얼 모니터";
    }

    private void SetConnected(bool connected)
    {
        _isConnected = connected;
        // Invoke lets this be called from any thread.
        Dispatcher.Invoke(() =>
        {
            btnConnect.Content = connected ? "연결 해제" : "연결";
            rbSerial.IsEnabled = !connected;
            rbTcpClient2.IsEnabled = !connected;
            rbTcpServer2.IsEnabled = !connected;
            rbUdp2.IsEnabled = !connected;
            cmbMonPort.IsEnabled = !connected;
            cmbMonBaud.IsEnabled = !connected;
            btnRefresh.IsEnabled = !connected;
            txtNetPort.IsEnabled = !connected;
            if (connected)
            {
                cmbLocalIP.IsEnabled = false;
                txtRemoteIP.IsEnabled = false;
            }
            else
            {
                // When disconnected, the enabled state of the IP boxes depends on the connection
                // type, so that rule is reused rather than enabling both boxes; the handler
                // ignores its event arguments.
                OnConnTypeChanged(this, null!);
            }
        });
    }

    // ════════════════════════════════════════════════════════════════
    //  데이터 수신 처리
    // ════════════════════════════════════════════════════════════════
    private void OnDataReceived(byte[] data)
    {
        // Called from the read loops on background threads. Invoke blocks the loop until the line
        // is appended, and the Rx checkbox is read on the UI thread. The "<" prefix marks received
        // data, and ">" marks sent data.
        Dispatcher.Invoke(() =>
        {
            if (chkShowRx.IsChecked != true) return;
            var formatted = FormatData(data);
            AppendText($"<{formatted}");
        });
    }

    /// <summary>수신한 바이트를 화면 표시용 문자열로 변환.</summary>
    internal static string FormatDataCore(byte[] data, bool hexMode)
    {
        // Hex mode example: the bytes {0x0D, 0x0A} become "0D 0A".
        if (hexMode)
            return BitConverter.ToString(data).Replace("-", " ");
        // Text mode trims trailing CR and LF because each AppendText call already makes its own
        // paragraph. If decoding throws, the bytes are shown as hex instead.
        try { return EucKr.GetString(data).TrimEnd('\r', '\n'); }
        catch { return BitConverter.ToString(data).Replace("-", " "); }
    }

    /// <summary>전송할 텍스트를 바이트 배열로 변환.</summary>
    internal static byte[]? BuildDataCore(string text, bool isHex)
    {
        // Null, empty or whitespace-only text gives null, as does any conversion error caught
        // below.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            if (isHex)
            {
                var clean = text.Replace(" ", "").Replace("\r", "").Replace("\n", "");
                // Example: "1 2 3" becomes "123", is padded to "1230" and gives the bytes 0x12
                // 0x30. A non-hex character makes FromHexString throw, and the method then returns
                // null.
                if (clean.Length % 2 != 0) clean += "0";
                return Convert.FromHexString(clean);
            }
            return EucKr.GetBytes(text);
        }
        catch { return null; }
    }

    /// <summary>현재 활성 연결(시리얼/TCP Client/TCP Server/UDP)에 바이트 전송.</summary>
    internal int WriteData(byte[] data)
    {
        try
        {
            // Targets are tried in the order serial, TCP client, TCP server, UDP, and the first
            // one that is set gets the data. The method returns the byte count written, or 0 when
            // nothing is open or a write throws.
            if (_serial?.IsOpen == true)
            {
                _serial.Write(data, 0, data.Length);
                return data.Length;
            }
            if (_tcpStream != null)
            {
                _tcpStream.Write(data, 0, data.Length);
                return data.Length;
            }
            if (_tcpServerStream != null)
            {
                _tcpServerStream.Write(data, 0, data.Length);
                return data.Length;
            }
            if (_udpClient != null && _udpRemote != null)
            {
                // UDP needs both the socket and the remote endpoint, and the count returned by
                // Send is passed back.
                return _udpClient.Send(data, data.Length, _udpRemote);
            }
        }
        catch { }
        return 0;
    }

    internal void LogTx(string displayText)
    {
        Dispatcher.Invoke(() =>
        {
            // Sent data is echoed with the ">" prefix only while the Tx checkbox is checked.
            if (chkShowTx.IsChecked == true)
            {
                AppendText($">{displayText}");
            }
        });
    }

    private string FormatData(byte[] data)
    {
        // The display mode is read from the radio button on each call, so switching modes affects
        // only data that arrives afterwards.
        return FormatDataCore(data, rbHex.IsChecked == true);
    }

    // ════════════════════════════════════════════════════════════════
    //  터미널 표시
    // ════════════════════════════════════════════════════════════════
    private void AppendText(string text)
    {
        Dispatcher.Invoke(() =>
        {
            Paragraph p = new Paragraph();
            p.Margin = new Thickness(0);

            Run run = new Run(text);
            // Status lines that begin with "===" are drawn with the tertiary text brush.
            if (text.StartsWith("===")) run.Foreground = (Brush)FindResource("Text.Tertiary");

            p.Inlines.Add(run);

            ScrollViewer? sv = FindScrollViewer(txtTerminal);
            // This is measured before the paragraph is added. The view scrolls to the end only if
            // it was within 50 px of the bottom, so a user reading older lines is not pulled down.
            bool wasAtBottom = sv != null && sv.VerticalOffset >= sv.ScrollableHeight - 50;

            txtTerminal.Document.Blocks.Add(p);

            // Keeps at most 5000 paragraphs by dropping the oldest; after the 5001st is added, the
            // first is removed.
            while (txtTerminal.Document.Blocks.Count > 5000 && txtTerminal.Document.Blocks.FirstBlock != null)
            {
                txtTerminal.Document.Blocks.Remove(txtTerminal.Document.Blocks.FirstBlock);
            }

            if (wasAtBottom)
            {
                txtTerminal.ScrollToEnd();
            }
        });
    }

    private void OnClearDisplay(object sender, RoutedEventArgs e)
    {
        txtTerminal.Document.Blocks.Clear();
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject obj)
    {
        // Depth-first search of the visual tree that returns the first ScrollViewer found, or null
        // when there is none yet.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
            if (child is ScrollViewer sv) return sv;
            var result = FindScrollViewer(child);
            if (result != null) return result;
        }
        return null;
    }

    private void OnCopyAllTerminal(object sender, RoutedEventArgs e)
    {
        var range = new TextRange(txtTerminal.Document.ContentStart, txtTerminal.Document.ContentEnd);
        if (!string.IsNullOrEmpty(range.Text))
        {
            Clipboard.SetText(range.Text);
        }
    }

    private void OnSaveDisplay(object sender, RoutedEventArgs e)
    {
        var range = new TextRange(txtTerminal.Document.ContentStart, txtTerminal.Document.ContentEnd);
        // The text is trimmed and written as UTF-8; an empty terminal only produces a warning.
        var text = range.Text.Trim();
        if (string.IsNullOrEmpty(text))
        {
            ShowToast("저장할 데이터가 없습니다.", ToastType.Warning);
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"log_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            Filter = "Text Files (*.txt)|*.txt"
        };

        if (dlg.ShowDialog() == true)
        {
            File.WriteAllText(dlg.FileName, text, Encoding.UTF8);
            ShowToast("파일이 저장되었습니다.", ToastType.Success);
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  연결/포트 이벤트
    // ════════════════════════════════════════════════════════════════
    private void OnConnTypeChanged(object sender, RoutedEventArgs e)
    {
        // The handler can run while InitializeComponent is still building the controls, before
        // these panels exist.
        if (pnlSerial == null || pnlNetwork == null) return;

        bool isSerial = rbSerial.IsChecked == true;

        pnlSerial.Visibility = isSerial ? Visibility.Visible : Visibility.Collapsed;
        pnlNetwork.Visibility = isSerial ? Visibility.Collapsed : Visibility.Visible;
        btnRefresh.Visibility = isSerial ? Visibility.Visible : Visibility.Collapsed;

        // TCP client mode uses only the remote IP, TCP server mode only the local IP, and UDP uses
        // both.
        if (rbTcpClient2?.IsChecked == true)
        {
            cmbLocalIP.IsEnabled = false;
            txtRemoteIP.IsEnabled = true;
        }
        else if (rbTcpServer2?.IsChecked == true)
        {
            cmbLocalIP.IsEnabled = true;
            txtRemoteIP.IsEnabled = false;
        }
        else
        {
            cmbLocalIP.IsEnabled = true;
            txtRemoteIP.IsEnabled = true;
        }
    }

    private void OnRefreshPorts(object sender, RoutedEventArgs e)
    {
        RefreshPorts();
    }

    private void RefreshPorts()
    {
        // BT COM 포트는 제외 — 받아야 하는 COM 포트와의 혼선 방지 (시리얼 수신 모니터는 BLE/BT 연결 지원 대상이 아님).
        var incomingBt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // If the resolver or the service lookup fails, the set stays empty and every port is
            // listed.
            incomingBt = App.Services.GetRequiredService<BleBthPortResolver>()
                .GetIncomingBtPorts().ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        cmbMonPort.Items.Clear();
        foreach (var p in SerialPort.GetPortNames().Where(p => !incomingBt.Contains(p)))
            cmbMonPort.Items.Add(p);
        if (cmbMonPort.Items.Count > 0)
            cmbMonPort.SelectedIndex = 0;
    }

    private void RefreshLocalIPs()
    {
        cmbLocalIP.Items.Clear();
        cmbLocalIP.Items.Add("0.0.0.0");
        cmbLocalIP.Items.Add("127.0.0.1");
        try
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && !ip.ToString().StartsWith("127."))
                {
                    cmbLocalIP.Items.Add(ip.ToString());
                }
            }
        }
        catch { }
        cmbLocalIP.SelectedIndex = 0;
    }

    // ════════════════════════════════════════════════════════════════
    //  설정 저장/복원
    // ════════════════════════════════════════════════════════════════
    private static string SettingsPath =>
        Path.Combine(AppContext.BaseDirectory, "serial_monitor_settings.json");

    private void SaveSettings()
    {
        try
        {
            var dict = new Dictionary<string, object>();
            try
            {
                // Existing keys are loaded first, so the rewritten file keeps entries that this
                // method does not write.
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    var doc = JsonDocument.Parse(json);
                    // Clone detaches each value from the JsonDocument, so it stays valid when the
                    // dictionary is serialized.
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        dict[prop.Name] = prop.Value.Clone();
                }
            }
            catch (Exception readEx)
            {
                // 기존 파일 파싱이 실패하면 그 파일의 다른 필드는 유지할 수 없다 — 빈 상태로 진행하되, 진단용으로 사유를 남긴다.
                try { App.Services.GetRequiredService<LogService>().Debug($"serial_monitor_settings.json 기존 값 파싱 실패 — 빈 상태로 진행: {readEx.Message}"); }
                catch { }
            }

            // These keys overwrite the merged values; the booleans and strings keep their JSON
            // types for LoadSettings.
            dict["window_left"] = Left;
            dict["window_top"] = Top;
            dict["window_width"] = Width;
            dict["window_height"] = Height;
            dict["connection_type"] = rbSerial.IsChecked == true ? "serial"
                : rbTcpClient2.IsChecked == true ? "tcp_client"
                : rbTcpServer2.IsChecked == true ? "tcp_server" : "udp";
            dict["serial_port"] = cmbMonPort.Text;
            dict["serial_baud"] = (cmbMonBaud.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "115200";
            dict["local_ip"] = cmbLocalIP.Text;
            dict["remote_ip"] = txtRemoteIP.Text;
            dict["net_port"] = txtNetPort.Text;
            dict["display_mode"] = rbHex.IsChecked == true ? "HEX" : "ASCII";
            dict["show_tx"] = chkShowTx.IsChecked == true;
            dict["show_rx"] = chkShowRx.IsChecked == true;

            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception saveEx)
        {
            try { App.Services.GetRequiredService<LogService>().Debug($"serial_monitor_settings.json 저장 실패: {saveEx.Message}"); }
            catch { }
        }
    }

    private void LoadSettings()
    {
        try
        {
            // With no file, the XAML defaults stay in place.
            if (!File.Exists(SettingsPath)) return;
            var json = File.ReadAllText(SettingsPath);
            var root = JsonDocument.Parse(json).RootElement;

            // Each key is optional. A value of the wrong JSON kind makes its Get call throw, which
            // skips every key after it and is logged below.
            if (root.TryGetProperty("window_width", out var w)) Width = w.GetDouble();
            if (root.TryGetProperty("window_height", out var h)) Height = h.GetDouble();
            if (root.TryGetProperty("connection_type", out var ct))
            {
                // An unknown or null connection type selects serial.
                switch (ct.GetString())
                {
                    case "tcp_client": rbTcpClient2.IsChecked = true; break;
                    case "tcp_server": rbTcpServer2.IsChecked = true; break;
                    case "udp": rbUdp2.IsChecked = true; break;
                    default: rbSerial.IsChecked = true; break;
                }
            }
            if (root.TryGetProperty("serial_port", out var sp)) cmbMonPort.Text = sp.GetString();
            if (root.TryGetProperty("serial_baud", out var sb))
            {
                var baudVal = sb.GetString();
                // Selects the baud item whose text matches the saved value; with no match, the
                // current selection stays.
                for (int i = 0; i < cmbMonBaud.Items.Count; i++)
                {
                    if ((cmbMonBaud.Items[i] as ComboBoxItem)?.Content?.ToString() == baudVal)
                    {
                        cmbMonBaud.SelectedIndex = i;
                        break;
                    }
                }
            }
            if (root.TryGetProperty("local_ip", out var li)) cmbLocalIP.Text = li.GetString();
            if (root.TryGetProperty("remote_ip", out var ri)) txtRemoteIP.Text = ri.GetString();
            if (root.TryGetProperty("net_port", out var np)) txtNetPort.Text = np.GetString();
            if (root.TryGetProperty("display_mode", out var dm))
            {
                // Only "HEX" is applied; any other value leaves the current display mode.
                if (dm.GetString() == "HEX") rbHex.IsChecked = true;
            }
            if (root.TryGetProperty("show_tx", out var st)) chkShowTx.IsChecked = st.GetBoolean();
            if (root.TryGetProperty("show_rx", out var sr)) chkShowRx.IsChecked = sr.GetBoolean();
        }
        catch (Exception loadEx)
        {
            try { App.Services.GetRequiredService<LogService>().Debug($"serial_monitor_settings.json 로드 실패: {loadEx.Message}"); }
            catch { }
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  인라인 토스트
    // ════════════════════════════════════════════════════════════════
    private void ShowToast(string message, ToastType type = ToastType.Info)
    {
        // A call from another thread is re-posted to the UI thread without waiting for it.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => ShowToast(message, type));
            return;
        }

        // Accent and background colours depend on the type; any other type, such as Info, uses the
        // blue pair.
        var (color, bg) = type switch
        {
            ToastType.Success => ("#16A34A", "#F0FDF4"),
            ToastType.Warning => ("#D97706", "#FFFBEB"),
            ToastType.Error => ("#DC2626", "#FEF2F2"),
            _ => ("#2563EB", "#EFF6FF"),
        };

        var accent = new Border
        {
            Width = 4,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
            CornerRadius = new CornerRadius(4, 0, 0, 4),
        };

        var text = new TextBlock
        {
            Text = message,
            FontSize = 12,
            Foreground = (SolidColorBrush)Application.Current.Resources["Text.Primary"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 500,
            FontWeight = FontWeights.Normal,
        };
        var pad = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 11, 18, 11) };
        pad.Children.Add(text);

        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(accent, 0);
        Grid.SetColumn(pad, 1);
        bar.Children.Add(accent);
        bar.Children.Add(pad);

        // The toast starts 20 px low and fully transparent, and the animations below slide it up
        // and fade it in over 250 ms.
        var toast = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg)),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 4, 0, 4),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12, Opacity = 0.15, ShadowDepth = 2, Direction = 270, Color = Colors.Black
            },
            Child = bar,
            RenderTransform = new TranslateTransform(0, 20),
            Opacity = 0,
            MinWidth = 240,
        };

        MonitorToastContainer.Children.Add(toast);

        toast.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)) { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        ((TranslateTransform)toast.RenderTransform).BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(250)) { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });

        // Warnings stay for 4 seconds and other types for 3 before a 200 ms fade-out. The toast is
        // removed from the container only after that fade completes.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(type == ToastType.Warning ? 4 : 3)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            var anim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
            anim.Completed += (_, _) => MonitorToastContainer.Children.Remove(toast);
            toast.BeginAnimation(UIElement.OpacityProperty, anim);
        };
        timer.Start();
    }

    // ════════════════════════════════════════════════════════════════
    //  인라인 확인 다이얼로그
    // ════════════════════════════════════════════════════════════════
    private Task<bool> ShowConfirmAsync(string title, string message)
    {
        // The returned task completes when a button, Escape or a click on the overlay closes the
        // dialog; TrySetResult keeps the first result if the dialog is closed more than once.
        var tcs = new TaskCompletionSource<bool>();

        MonDlgTitle.Text = title;
        MonDlgMessage.Text = message;
        // The buttons are rebuilt on each call, so click handlers from an earlier dialog are
        // discarded with them.
        MonDlgButtons.Children.Clear();

        var cancelBtn = new Button { Content = "취소" };
        if (Application.Current.Resources["DialogSecondaryButton"] is Style secondaryStyle)
            cancelBtn.Style = secondaryStyle;

        void CloseWithResult(bool result)
        {
            tcs.TrySetResult(result);
            MonitorDialogOverlay.Visibility = Visibility.Collapsed;
        }

        cancelBtn.Click += (_, _) => CloseWithResult(false);

        var confirmBtn = new Button { Content = "확인" };
        if (Application.Current.Resources["DialogPrimaryButton"] is Style primaryStyle)
            confirmBtn.Style = primaryStyle;

        confirmBtn.Click += (_, _) => CloseWithResult(true);

        MonDlgButtons.Children.Add(cancelBtn);
        MonDlgButtons.Children.Add(confirmBtn);

        MonitorDialogOverlay.Visibility = Visibility.Visible;
        confirmBtn.Focus();

        void OnOverlayKeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                CloseWithResult(false);
                MonitorDialogOverlay.PreviewKeyDown -= OnOverlayKeyDown;
                e.Handled = true;
            }
        }

        void OnOverlayMouseDown(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a click on the overlay itself cancels the dialog, not a click that originates
            // inside the dialog content.
            if (ReferenceEquals(e.Source, MonitorDialogOverlay))
            {
                CloseWithResult(false);
                MonitorDialogOverlay.MouseLeftButtonDown -= OnOverlayMouseDown;
            }
        }

        MonitorDialogOverlay.PreviewKeyDown += OnOverlayKeyDown;
        MonitorDialogOverlay.MouseLeftButtonDown += OnOverlayMouseDown;

        return tcs.Task;
    }
}
