/*
 * Provides a settings window for a serial-attached BLE module. It lists serial ports, marks the
 * ones the resolver reports as Bluetooth, and sends search, set, begin and end commands built by
 * BleCommandBuilder over the selected port. Every command passes through SendAndReceiveAsync,
 * which reads the port from the combo box, logs the bytes as text and hex, and turns any exception
 * into an empty reply, so callers treat an empty array as failure. The monitor's PortsChanged
 * event rebuilds the port list. When the window closes, the handler is detached and the chosen
 * port, name and password are saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Services;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Views;

public partial class BleSettingWindow : Window
{
    private readonly SettingService _settingService;
    private readonly LogService _logService;
    private readonly BleSerialClient _bleClient;
    private readonly BleBthPortResolver _resolver;
    private readonly SerialPortMonitor _monitor;

    /// <summary>
    /// Shared code page 949 encoding, used both to render sent and received bytes in the log and to
    /// look for the OK marker in replies.
    /// </summary>
    private static readonly Encoding Ms949 = Encoding.GetEncoding(949);
    private static readonly Brush GuideBrush = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush AlertBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));

    /// <summary>
    /// Set only when a begin reply contains the OK marker and a port was selected; cleared after
    /// every end attempt, whatever its reply.
    /// </summary>
    public string? ConnectedBlePort { get; private set; }

    public BleSettingWindow(SettingService settingService, LogService logService,
        BleSerialClient bleClient, BleBthPortResolver resolver, SerialPortMonitor monitor)
    {
        InitializeComponent();
        _settingService = settingService;
        _logService = logService;
        _bleClient = bleClient;
        _resolver = resolver;
        _monitor = monitor;

        LoadInputs();

        // Uses the monitor's cached list when it has entries; otherwise it asks the system for
        // port names directly, so the combo is filled before the monitor's first report.
        var initialPorts = _monitor.Current.Count > 0
            ? _monitor.Current
            : System.IO.Ports.SerialPort.GetPortNames();
        ApplyPorts(initialPorts);

        _monitor.PortsChanged += OnPortsChanged;

        // Refreshing when the drop-down opens lets a newly attached port appear; the new list
        // arrives through PortsChanged rather than here.
        cmbBlePort.DropDownOpened += (_, _) => _monitor.Refresh();

        Closed += (_, _) =>
        {
            // Detaching keeps the shared monitor from calling back into a closed window.
            _monitor.PortsChanged -= OnPortsChanged;
            // Saves whatever the inputs hold at close time, even if no command succeeded; an empty
            // selection saves an empty port name.
            _settingService.Update(s => s with
            {
                BlePortName = SelectedPortName,
                BleName = txtBleName.Text,
                BlePassword = txtBlePassword.Text
            });
        };
    }

    private void LoadInputs()
    {
        var cur = _settingService.Current;
        txtBleName.Text = cur.BleName;
        txtBlePassword.Text = cur.BlePassword;
    }

    private void OnPortsChanged(object? sender, IReadOnlyList<string> ports)
    {
        // Invoke runs ApplyPorts on the window's thread, where the combo box must be touched, and
        // blocks the raising thread until it finishes.
        Dispatcher.Invoke(() => ApplyPorts(ports));
    }

    private void ApplyPorts(IReadOnlyList<string> portNames)
    {
        var btSet = _resolver.GetBluetoothPorts().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Duplicates are dropped ignoring case, then ports are sorted by their digits, e.g. COM10
        // comes after COM9 rather than after COM1 as text order would give.
        var items = portNames.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => ExtractNumber(p))
            .Select(p => new BlePortInfo(p, btSet.Contains(p)))
            .ToList();

        // The current selection wins over the saved setting, so a refresh keeps what the user
        // picked; the saved port is used when nothing is selected.
        var prevPort = (cmbBlePort.SelectedValue as string) ?? _settingService.Current.BlePortName;

        cmbBlePort.ItemsSource = items;

        // Restores the previous port if it is still listed, otherwise selects the first item; with
        // no items nothing is selected explicitly.
        if (!string.IsNullOrEmpty(prevPort) && items.Any(i =>
                string.Equals(i.PortName, prevPort, StringComparison.OrdinalIgnoreCase)))
        {
            cmbBlePort.SelectedValue = prevPort;
        }
        else if (items.Count > 0)
        {
            cmbBlePort.SelectedIndex = 0;
        }
    }

    private static int ExtractNumber(string portName)
    {
        // All digits anywhere in the name are concatenated, so COM12 gives 12; a name with no
        // digits, or digits too long for int, gets int.MaxValue and sorts last.
        var digits = new string(portName.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : int.MaxValue;
    }

    /// <summary>
    /// Empty string when nothing is selected, which SendAndReceiveAsync treats as no port.
    /// </summary>
    private string SelectedPortName => (cmbBlePort.SelectedValue as string) ?? "";

    private void SetIoStatus(string msg, Brush brush)
    {
        lblIoStatus.Text = msg;
        lblIoStatus.Foreground = brush;
    }

    private void SetModeStatus(string msg, Brush brush)
    {
        lblModeStatus.Text = msg;
        lblModeStatus.Foreground = brush;
    }

    private async void OnSearch(object sender, RoutedEventArgs e)
    {
        SetIoStatus("불러오기 중...", GuideBrush);
        var cmd = BleCommandBuilder.Search();
        var resp = await SendAndReceiveAsync(cmd, "불러오기",
            expectedMinLength: BleSearchResponseParser.Length,
            idleGap: TimeSpan.FromMilliseconds(200), timeout: TimeSpan.FromSeconds(5));

        // An empty reply covers no selected port, a timeout and a send error alike, so one message
        // serves all three.
        if (resp.Length == 0)
        {
            SetIoStatus("시리얼로 직접 연결되었는지 확인해 주세요", AlertBrush);
            return;
        }

        // A parsed reply fills both text boxes even when the mode is not Bluetooth; only the
        // status text and colour differ.
        if (BleSearchResponseParser.TryParse(resp, out var parsed))
        {
            txtBleName.Text = parsed.Name;
            txtBlePassword.Text = parsed.Password;
            if (parsed.IsBluetoothMode)
            {
                SetIoStatus($"불러오기 완료: {parsed.Name}", SuccessBrush);
            }
            else
            {
                SetIoStatus($"WiFi 모드 응답(mode={(char)parsed.Mode})", AlertBrush);
            }
            _logService.Info($"[BLE] 불러오기 OK: name={parsed.Name}, mode={(char)parsed.Mode}");
        }
        else
        {
            SetIoStatus("응답 형식 오류 — 로그 확인", AlertBrush);
            // Unparseable replies are logged as hex so the raw bytes can be inspected.
            _logService.Warn($"[BLE] 불러오기 응답 파싱 실패 raw hex: {BitConverter.ToString(resp)}");
        }
    }

    private async void OnSet(object sender, RoutedEventArgs e)
    {
        var name = txtBleName.Text;
        var pw = txtBlePassword.Text;

        // Whitespace-only input is rejected before any port access.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(pw))
        {
            SetIoStatus("이름·비밀번호를 입력하세요", AlertBrush);
            return;
        }

        SetIoStatus("변경 중...", GuideBrush);
        var cmd = BleCommandBuilder.Set(name, pw);
        var resp = await SendAndReceiveAsync(cmd, "변경", expectedMinLength: 0,
            idleGap: TimeSpan.FromMilliseconds(200), timeout: TimeSpan.FromSeconds(2));

        if (resp.Length == 0)
        {
            SetIoStatus("시리얼로 직접 연결되었는지 확인해 주세요", AlertBrush);
            return;
        }

        // Any non-empty reply counts as success; its content is not checked, unlike begin and end.
        SetIoStatus("변경 완료", SuccessBrush);
    }

    private async void OnBegin(object sender, RoutedEventArgs e)
    {
        var pw = txtBlePassword.Text;
        if (string.IsNullOrWhiteSpace(pw))
        {
            SetModeStatus("비밀번호를 입력하세요", AlertBrush);
            return;
        }

        SetModeStatus("연결 중...", GuideBrush);
        var cmd = BleCommandBuilder.Begin(pw);

        // Captured before the await so ConnectedBlePort records the port the command went to, even
        // if the selection changes while waiting.
        var portUsed = SelectedPortName;
        var resp = await SendAndReceiveAsync(cmd, "연결", expectedMinLength: 0,
            idleGap: TimeSpan.FromMilliseconds(200), timeout: TimeSpan.FromSeconds(5));

        VerifyBleOk(resp, "연결", portUsed);
    }

    private async void OnEnd(object sender, RoutedEventArgs e)
    {
        var pw = txtBlePassword.Text;
        if (string.IsNullOrWhiteSpace(pw))
        {
            SetModeStatus("비밀번호를 입력하세요", AlertBrush);
            return;
        }

        SetModeStatus("연결끊기 중...", GuideBrush);
        var cmd = BleCommandBuilder.End(pw);
        var resp = await SendAndReceiveAsync(cmd, "연결끊기", expectedMinLength: 0,
            idleGap: TimeSpan.FromMilliseconds(200), timeout: TimeSpan.FromSeconds(5));

        VerifyBleOk(resp, "연결끊기", null);
        // Cleared after VerifyBleOk regardless of the reply, so a failed end still forgets the
        // connected port.
        ConnectedBlePort = null;
    }

    private void VerifyBleOk(byte[] response, string actionName, string? portIfBegin)
    {
        if (response.Length == 0)
        {
            SetModeStatus($"{actionName} 응답 없음 — 시리얼 직접 연결 확인", AlertBrush);
            return;
        }
        // Success is found by searching the decoded reply for the marker text, so extra bytes
        // around it are tolerated.
        if (Ms949.GetString(response).Contains("![DIBD BLE OK!]"))
        {
            // The label string decides between begin and end handling, so callers must pass
            // exactly the label used in OnBegin.
            if (actionName == "연결")
            {
                if (!string.IsNullOrEmpty(portIfBegin))
                    ConnectedBlePort = portIfBegin;
                SetModeStatus("연결됨", SuccessBrush);
            }
            else
            {
                SetModeStatus("연결끊김", SuccessBrush);
            }
        }
        else
        {
            SetModeStatus($"{actionName} 응답 미확인", AlertBrush);
        }
    }

    private async Task<byte[]> SendAndReceiveAsync(byte[] cmd, string desc,
        int expectedMinLength, TimeSpan idleGap, TimeSpan timeout)
    {
        var portName = SelectedPortName;
        // A missing port is reported on the I/O status label even for begin and end, whose mode
        // label then shows no response.
        if (string.IsNullOrEmpty(portName))
        {
            SetIoStatus("통신포트를 선택하세요", AlertBrush);
            return Array.Empty<byte>();
        }

        _logService.Info($"[BLE→{portName}] 송신 ({cmd.Length}B): {Ms949.GetString(cmd)}");
        _logService.Info($"[BLE→{portName}]  hex: {BitConverter.ToString(cmd)}");

        try
        {
            var resp = await _bleClient.SendAndReceiveAsync(portName, cmd, expectedMinLength, idleGap, timeout);
            if (resp.Length > 0)
            {
                _logService.Info($"[BLE←{portName}] 수신 ({resp.Length}B): {Ms949.GetString(resp)}");
                _logService.Info($"[BLE←{portName}]  hex: {BitConverter.ToString(resp)}");
            }
            return resp;
        }
        catch (Exception ex)
        {
            // Exceptions are logged and converted to an empty array, so callers never see them and
            // can't tell a failure from a silent port.
            _logService.Error($"[BLE→{portName}] {desc} 실패: {ex.Message}");
            return Array.Empty<byte>();
        }
    }

    private async void OnDetectPort(object sender, RoutedEventArgs e)
    {
        // 콤보에 표시된 BT 포트만 대상 (사용자 정책: BT 가 아닌 포트는 건드리지 않음).
        var ports = (cmbBlePort.ItemsSource as IEnumerable<BlePortInfo>)?
            .Where(p => p.IsBluetooth).Select(p => p.PortName).ToList()
            ?? new List<string>();

        // A null ItemsSource, or one that is not a BlePortInfo sequence, yields an empty list and
        // ends here.
        if (ports.Count == 0)
        {
            DialogService.Instance.ShowToast("(BT) 표시된 포트가 없습니다.", ToastType.Info);
            return;
        }

        // The finally block restores the saved content and re-enables the button on every exit
        // path, including the early returns.
        var prevContent = btnDetectPort.Content;
        btnDetectPort.IsEnabled = false;
        btnDetectPort.Content = "검색 중...";

        try
        {
            // SEARCH 명령을 순차 송신 → 응답 받는 포트가 통신포트.
            var usable = new List<string>();
            var cmd = BleCommandBuilder.Search();
            // Ports are probed one after another, each for up to 2 seconds, so five Bluetooth
            // ports can take about ten seconds.
            foreach (var port in ports)
            {
                try
                {
                    var reply = await _bleClient.SendAndReceiveAsync(
                        port, cmd,
                        expectedMinLength: 0,
                        idleGap: TimeSpan.FromMilliseconds(150),
                        timeout: TimeSpan.FromSeconds(2));
                    if (reply.Length > 0) usable.Add(port);   // 시간 초과는 빈 응답
                }
                catch { /* 다음 포트로 진행 */ }
            }

            if (usable.Count == 0)
            {
                DialogService.Instance.ShowToast(
                    "BT 통신 가능 포트 없음 — 페어링/전원을 확인해 주세요.",
                    ToastType.Warning);
                return;
            }

            if (usable.Count == 1)
            {
                var selected = usable[0];
                // The single responding port is selected through the combo, so it is saved on
                // close like a manual choice.
                cmbBlePort.SelectedValue = selected;
                DialogService.Instance.ShowToast(
                    $"BT 통신 포트: {selected}",
                    ToastType.Success);
                return;
            }

            // 2개 이상 응답 — 사용자에게 알리고 강제 선택은 안 함.
            var list = string.Join(", ", usable);
            DialogService.Instance.ShowToast(
                $"BT 통신 가능 포트 {usable.Count}개: {list}",
                ToastType.Info);
        }
        finally
        {
            btnDetectPort.Content = prevContent;
            btnDetectPort.IsEnabled = true;
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
