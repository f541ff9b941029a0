/*
 * Builds eight F1–F8 send rows in code. Each row has an editable input combo with its own history,
 * an ASCII/HEX toggle, repeat and delay boxes and a send toggle, and sending writes the row's
 * bytes repeatedly on a background task. The host supplies WriteDataCallback, IsConnectedProvider
 * and AppendTxCallback. ToggleTransmission checks the connection, converts the text through
 * SerialMonitorWindow.BuildDataCore, logs each write through AppendTxCallback and stops after the
 * first failed write. Row state is kept in parallel arrays indexed 0–7, and _txActive and _txGen
 * are shared between the UI thread and the send tasks. Settings load on Loaded and save on Closing
 * into a shared JSON file, and saving keeps keys this window does not write.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Extensions.DependencyInjection;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Views;

/// <summary>
/// 데이터 전송 창 — F1~F8 전송 행을 별도 창으로 제공한다.
/// 소유자 창 아래에 앵커된 독립 창이다.
/// </summary>
public partial class DataSendWindow : Window
{
    /// <summary>
    /// Cap on entries per row history, enforced both in AddToHistory and when history is restored
    /// from the settings file.
    /// </summary>
    private const int HistoryMax = 10;
    /// <summary>
    /// Parallel per-row arrays where index 0 is F1 and index 7 is F8; BuildSendRows fills every
    /// slot in the constructor before any other method reads them.
    /// </summary>
    private readonly ComboBox[] _sendInputs = new ComboBox[8];
    private readonly ToggleButton[] _formatToggles = new ToggleButton[8];
    private readonly TextBox[] _repeatBoxes = new TextBox[8];
    private readonly TextBox[] _delayBoxes = new TextBox[8];
    private readonly ToggleButton[] _sendButtons = new ToggleButton[8];
    /// <summary>
    /// True while a row's send loop may keep writing; cleared by a second press of the button, by
    /// StopAllTransmissions or by the loop's own cleanup.
    /// </summary>
    private readonly bool[] _txActive = new bool[8];
    /// <summary>
    /// Per-row generation counter bumped on every start. Example: start (gen 1), stop, start again
    /// (gen 2) before the first loop wakes; the old loop sees 2 != 1 and quits, and its cleanup
    /// returns early instead of resetting the new run's button.
    /// </summary>
    private readonly int[] _txGen = new int[8];
    /// <summary>
    /// One history list per row, bound as the combo's ItemsSource, so inserts and removals appear
    /// directly in the dropdown.
    /// </summary>
    private readonly ObservableCollection<string>[] _sendHistory =
        Enumerable.Range(0, 8).Select(_ => new ObservableCollection<string>()).ToArray();

    /// <summary>전송 데이터 쓰기 콜백.</summary>
    public Func<byte[], int>? WriteDataCallback { get; set; }

    /// <summary>COM 포트 연결 상태 제공자.</summary>
    public Func<bool>? IsConnectedProvider { get; set; }

    /// <summary>TX 이벤트 로그 기록 콜백.</summary>
    internal Action<string>? AppendTxCallback { get; set; }

    // ======================================================================
    // 생성자
    // ======================================================================

    public DataSendWindow()
    {
        // Must run first, because BuildSendRows adds controls to gridSend and ShowToast uses
        // SendToastContainer, both declared in the XAML.
        InitializeComponent();
        BuildSendRows();
        RegisterShortcuts();

        // Deferred to Loaded so that Owner and its ActualHeight are available for anchoring the
        // window beneath it.
        Loaded += (_, _) => LoadSendSettings();
        Closing += (_, _) =>
        {
            // Clears every run flag before saving, so running loops exit at their next check
            // instead of writing after the window closes.
            StopAllTransmissions();
            SaveSendSettings();
        };
    }

    // ======================================================================
    // UI 생성 — 본문 행
    // ======================================================================

    private void BuildSendRows()
    {
        // Each pass creates the five controls of one row; they go into grid row i+1 in columns
        // 0–4, so grid row 0 is never used by these controls.
        for (int i = 0; i < 8; i++)
        {
            int rowIdx = i + 1;
            var thick = new Thickness(2, 1, 2, 1);

            // 입력 콤보
            var input = new ComboBox
            {
                IsEditable = true,
                IsTextSearchEnabled = false,
                FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Font.Mono"),
                FontSize = 13.3,
                FontWeight = FontWeights.Normal,
                Padding = new Thickness(4, 2, 4, 2),
                Margin = thick,
                Height = 24,
                MaxDropDownHeight = 200,
                ItemsSource = _sendHistory[i],
                Tag = $"F{i + 1}",
            };
            input.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
            input.SetResourceReference(Control.BackgroundProperty, "Control.Background");
            input.SetResourceReference(Control.BorderBrushProperty, "Border.Default");
            // Only the input combo gets a tab index, and the indices are spaced five apart per row
            // (0, 5, 10, …).
            input.SetValue(Control.TabIndexProperty, i * 5);
            Grid.SetRow(input, rowIdx);
            Grid.SetColumn(input, 0);
            gridSend.Children.Add(input);
            _sendInputs[i] = input;

            // 포맷 토글 (ASCII/HEX)
            var fmt = new ToggleButton
            {
                Content = "ASCII",
                MinWidth = 55,
                Margin = thick,
                Height = 24,
                Style = (Style)FindResource("FormatToggle"),
            };
            // Per-iteration copy: a C# for-loop variable is shared across iterations, so lambdas
            // capturing i directly would all see 8.
            int idx = i;
            fmt.Click += (_, _) => ToggleFormat(idx);
            Grid.SetRow(fmt, rowIdx);
            Grid.SetColumn(fmt, 1);
            gridSend.Children.Add(fmt);
            _formatToggles[i] = fmt;

            // 반복
            var rb = new TextBox
            {
                Text = "1",
                FontWeight = FontWeights.Normal,
                MinWidth = 40,
                Margin = thick,
                Height = 24,
                TextAlignment = TextAlignment.Center,
                Padding = new Thickness(2, 2, 2, 2),
            };
            rb.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
            rb.SetResourceReference(Control.BackgroundProperty, "Control.Background");
            rb.SetResourceReference(Control.BorderBrushProperty, "Border.Default");
            Grid.SetRow(rb, rowIdx);
            Grid.SetColumn(rb, 2);
            gridSend.Children.Add(rb);
            _repeatBoxes[i] = rb;

            // 지연
            var db = new TextBox
            {
                Text = "0",
                FontWeight = FontWeights.Normal,
                MinWidth = 40,
                Margin = thick,
                Height = 24,
                TextAlignment = TextAlignment.Center,
                Padding = new Thickness(2, 2, 2, 2),
            };
            db.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
            db.SetResourceReference(Control.BackgroundProperty, "Control.Background");
            db.SetResourceReference(Control.BorderBrushProperty, "Border.Default");
            Grid.SetRow(db, rowIdx);
            Grid.SetColumn(db, 3);
            gridSend.Children.Add(db);
            _delayBoxes[i] = db;

            // 전송 버튼
            var send = new ToggleButton
            {
                Content = "전송",
                MinWidth = 55,
                Margin = thick,
                Height = 24,
                Style = (Style)FindResource("SendToggle"),
            };
            // The button and the matching F-key both route to the same ToggleTransmission, so
            // either one starts or stops the row.
            send.Click += (_, _) => ToggleTransmission(idx);
            Grid.SetRow(send, rowIdx);
            Grid.SetColumn(send, 4);
            gridSend.Children.Add(send);
            _sendButtons[i] = send;
        }
    }

    // ======================================================================
    // 단축키 등록 (F1~F8)
    // ======================================================================

    private void RegisterShortcuts()
    {
        for (int i = 0; i < 8; i++)
        {
            int idx = i;
            // F1–F8 are consecutive Key values, so i = 3 yields Key.F4.
            var key = (Key)((int)Key.F1 + i);
            // Bound on the window's InputBindings, so the F-key works wherever focus sits inside
            // this window.
            var binding = new KeyBinding(new RelayCmd(() => ToggleTransmission(idx)), new KeyGesture(key));
            InputBindings.Add(binding);
        }
    }

    // ======================================================================
    // 포맷 토글
    // ======================================================================

    private void ToggleFormat(int idx)
    {
        var toggle = _formatToggles[idx];
        var input = _sendInputs[idx];
        // ToggleButton flips IsChecked before Click fires, so the new state tells the direction:
        // now checked means the text is converted from ASCII to hex.
        bool isHex = toggle.IsChecked == true;
        toggle.Content = isHex ? "HEX" : "ASCII";
        string text = GetInputText(input);
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            if (isHex)
            {
                input.Text = SerialMonitorWindow.ConvertAsciiToHex(text);
                input.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
            }
            else
            {
                input.Text = SerialMonitorWindow.ConvertHexToAscii(text);
                input.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
            }
        }
        catch { }
    }

    // ======================================================================
    // 전송 제어
    // ======================================================================

    private void ToggleTransmission(int idx)
    {
        // Acts as a toggle: a running row is stopped, otherwise the input is validated and a new
        // run starts.
        var btn = _sendButtons[idx];
        // Stopping only clears the flag; the loop notices it before its next write, which can be
        // up to one delay later.
        if (_txActive[idx])
        {
            _txActive[idx] = false;
            btn.IsChecked = false;
            btn.Content = "전송";
            return;
        }

        // A missing provider counts as not connected. IsChecked is reset on every early return
        // because the click has already checked the button.
        if (!(IsConnectedProvider?.Invoke() ?? false))
        {
            ShowToast("연결되지 않았습니다.", ToastType.Warning);
            btn.IsChecked = false;
            return;
        }

        string text = GetInputText(_sendInputs[idx]);
        if (string.IsNullOrEmpty(text))
        {
            ShowToast("전송할 데이터를 입력해주세요.", ToastType.Warning);
            btn.IsChecked = false;
            return;
        }

        // Conversion of the trimmed text; a null result aborts without starting or recording
        // history.
        byte[]? data = BuildData(idx);
        if (data is null)
        {
            btn.IsChecked = false;
            return;
        }

        // History is recorded only once validation has passed, before the first write.
        AddToHistory(idx, text);

        // Unparsable text falls back to the default, and parsed values are clamped. Example: "abc"
        // → 1 repeat, "0" → 1, "50000" → 10000; a delay of "-5" → 0 ms and "90000" → 60000 ms.
        int repeat = int.TryParse(_repeatBoxes[idx].Text, out int r) ? Math.Clamp(r, 1, 10000) : 1;
        int delayMs = int.TryParse(_delayBoxes[idx].Text, out int d) ? Math.Clamp(d, 0, 60_000) : 0;
        bool isHex = _formatToggles[idx].IsChecked == true;
        // In HEX mode the log shows the converted bytes, not the typed text: bytes 0x01, 0xAB give
        // "01-AB" from BitConverter, which becomes "01 AB".
        string displayText = isHex
            ? BitConverter.ToString(data).Replace("-", " ")
            : text;

        _txActive[idx] = true;
        // Captured generation of this run; checked by both the loop and its cleanup.
        int gen = ++_txGen[idx];
        btn.Content = "중지";

        // Runs on the thread pool so sleeps do not block the UI. WriteDataCallback and
        // AppendTxCallback are therefore invoked from that worker thread.
        Task.Run(() =>
        {
            try
            {
                for (int i = 0; i < repeat; i++)
                {
                    // Checked before every write, so a stop or a newer run takes effect at the
                    // next iteration.
                    if (!_txActive[idx] || System.Threading.Volatile.Read(ref _txGen[idx]) != gen) break;
                    // A null callback yields 0 and is handled like a failed write.
                    int sent = WriteDataCallback?.Invoke(data) ?? 0;
                    if (sent > 0)
                    {
                        AppendTxCallback?.Invoke(displayText);
                    }
                    else
                    {
                        AppendTxCallback?.Invoke("[실패] " + displayText);
                        // ShowToast marshals itself to the UI thread, so it can be called from
                        // this worker.
                        ShowToast("전송 실패 — 연결을 확인하세요", ToastType.Error);
                        break;
                    }
                    // The sleep also follows the last write, so the task ends delayMs after its
                    // final send.
                    if (delayMs > 0) System.Threading.Thread.Sleep(delayMs);
                }
            }
            finally
            {
                // Runs after completion, a break or an exception. Button state belongs to the UI
                // thread, and if the generation has moved on, a newer run owns the row and is left
                // alone.
                Dispatcher.Invoke(() =>
                {
                    if (_txGen[idx] != gen) return;
                    _txActive[idx] = false;
                    btn.IsChecked = false;
                    btn.Content = "전송";
                });
            }
        });
    }

    /// <summary>
    /// Only clears the flags; it does not wait for the loops to finish.
    /// </summary>
    private void StopAllTransmissions()
    {
        for (int i = 0; i < 8; i++) _txActive[i] = false;
    }

    /// <summary>
    /// Rereads the current text and format, using the same trimming as ToggleTransmission.
    /// </summary>
    private byte[]? BuildData(int idx)
    {
        string text = GetInputText(_sendInputs[idx]);
        bool isHex = _formatToggles[idx].IsChecked == true;
        return SerialMonitorWindow.BuildDataCore(text, isHex);
    }

    /// <summary>
    /// A null Text becomes an empty string, so callers can test with IsNullOrEmpty.
    /// </summary>
    private static string GetInputText(ComboBox cb) => cb.Text?.Trim() ?? "";

    /// <summary>
    /// Keeps history newest-first, without duplicates and capped. Example: [B, A] plus A gives [A,
    /// B]; with ten entries, a new one drops the oldest.
    /// </summary>
    private void AddToHistory(int idx, string text)
    {
        text = text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        var hist = _sendHistory[idx];
        // 기존 항목 제거 (중복 방지)
        for (int i = hist.Count - 1; i >= 0; i--)
            if (hist[i] == text) hist.RemoveAt(i);
        // Inserted at the front, so the combo lists the most recent value first.
        hist.Insert(0, text);
        while (hist.Count > HistoryMax) hist.RemoveAt(hist.Count - 1);
    }

    // ======================================================================
    // Send settings persistence (layered save with SerialMonitorWindow)
    // ======================================================================

    private static string SettingsPath =>
        Path.Combine(AppContext.BaseDirectory, "serial_monitor_settings.json");

    /// <summary>전송 창 설정 저장 — 기존 파일의 enhanced 설정을 보존하고 send 필드만 추가.</summary>
    internal void SaveSendSettings()
    {
        // Merges into the existing file: all keys already there are loaded, then this window's
        // keys are overwritten, so other keys in the shared file round-trip.
        try
        {
            var dict = new Dictionary<string, object>();
            // 기존 값 로드 시도
            try
            {
                if (File.Exists(SettingsPath))
                {
                    // Each value is cloned so it no longer depends on the parsed document and can
                    // be serialized later.
                    var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        dict[prop.Name] = prop.Value.Clone();
                }
            }
            catch (Exception ex)
            {
                // On a parse failure the save continues with only this window's keys, so whatever
                // the unreadable file held is replaced. Logging errors are themselves swallowed.
                try { App.Services.GetRequiredService<LogService>().Debug(
                    $"serial_monitor_settings.json 기존 값 파싱 실패 — 빈 상태로 진행: {ex.Message}"); } catch { }
            }
            // 전송 데이터
            dict["send_data"] = _sendInputs.Select(i => GetInputText(i)).ToArray();
            // Saved as one array per row, newest first, mirroring the in-memory order.
            dict["send_history"] = _sendHistory.Select(h => h.ToArray()).ToArray();
            dict["formats"] = _formatToggles.Select(t => t.IsChecked == true).ToArray();
            // Repeat and delay values are saved as raw text; clamping happens only when a send
            // starts.
            dict["repeats"] = _repeatBoxes.Select(r => r.Text).ToArray();
            dict["delays"] = _delayBoxes.Select(d => d.Text).ToArray();
            // Window bounds
            dict["send_win_left"] = Left;
            dict["send_win_top"] = Top;
            dict["send_win_width"] = Width;
            dict["send_win_height"] = Height;
            // Rewrites the whole file; any I/O or serialization error is logged and the window
            // still closes.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(dict,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            try { App.Services.GetRequiredService<LogService>().Debug(
                $"serial_monitor_settings.json 저장 실패: {ex.Message}"); } catch { }
        }
    }

    /// <summary>전송 창 설정 로드 — owner 위치 앵커 후 저장된 send 필드 복원.</summary>
    internal void LoadSendSettings()
    {
        // Anchor to owner first
        if (Owner is not null)
        {
            // The default position is directly below the owner, left edges aligned; it stays in
            // place when no usable saved position exists.
            Left = Owner.Left;
            Top = Owner.Top + Owner.ActualHeight;
        }
        try
        {
            if (!File.Exists(SettingsPath)) return;
            // Keys are applied in a fixed order, so a bad value stops only the steps after it.
            var root = JsonDocument.Parse(File.ReadAllText(SettingsPath)).RootElement;
            if (root.TryGetProperty("send_win_left", out var sl) &&
                root.TryGetProperty("send_win_top", out var st))
            {
                double left = sl.GetDouble(), top = st.GetDouble();
                var wa = SystemParameters.WorkArea;
                // A saved position is used only if a 200×100 area from its top-left corner fits
                // the work area. Example: work area right edge 1920, left 1800 → 2000 > 1920, so
                // the anchor is kept.
                if (left >= wa.Left && left + 200 <= wa.Right && top >= wa.Top && top + 100 <= wa.Bottom)
                {
                    Left = left;
                    Top = top;
                }
            }
            // Width is restored with a floor of 420.
            if (root.TryGetProperty("send_win_width", out var swi))
                Width = Math.Max(420, swi.GetDouble());
            // Only the first eight arrays are read. Each row is cleared, then refilled with
            // non-empty strings up to HistoryMax, and rows absent from the file keep their current
            // contents.
            if (root.TryGetProperty("send_history", out var sh))
            {
                int h = 0;
                foreach (var item in sh.EnumerateArray())
                {
                    if (h >= 8) break;
                    _sendHistory[h].Clear();
                    foreach (var s in item.EnumerateArray())
                    {
                        var v = s.GetString();
                        if (!string.IsNullOrEmpty(v) && _sendHistory[h].Count < HistoryMax)
                            _sendHistory[h].Add(v);
                    }
                    h++;
                }
            }
            // Null entries leave that input unchanged.
            if (root.TryGetProperty("send_data", out var sd))
            {
                int i = 0;
                foreach (var item in sd.EnumerateArray())
                {
                    if (i >= 8) break;
                    var v = item.GetString();
                    if (v is not null) _sendInputs[i].Text = v;
                    i++;
                }
            }
            // Setting IsChecked in code does not raise Click, so ToggleFormat does not run and the
            // text is not converted; the label is set directly instead.
            if (root.TryGetProperty("formats", out var fm))
            {
                int i = 0;
                foreach (var item in fm.EnumerateArray())
                {
                    if (i >= 8) break;
                    _formatToggles[i].IsChecked = item.GetBoolean();
                    _formatToggles[i].Content = item.GetBoolean() ? "HEX" : "ASCII";
                    i++;
                }
            }
            if (root.TryGetProperty("repeats", out var rp))
            {
                int i = 0;
                foreach (var item in rp.EnumerateArray())
                {
                    if (i >= 8) break;
                    // GetString throws for a non-string element, and the catch below then ends
                    // loading for the remaining keys.
                    _repeatBoxes[i].Text = item.GetString()!;
                    i++;
                }
            }
            if (root.TryGetProperty("delays", out var dl))
            {
                int i = 0;
                foreach (var item in dl.EnumerateArray())
                {
                    if (i >= 8) break;
                    _delayBoxes[i].Text = item.GetString()!;
                    i++;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure leaves the settings already applied in place and is logged; logging
            // errors are swallowed.
            try { App.Services.GetRequiredService<LogService>().Debug(
                $"serial_monitor_settings.json 로드 실패: {ex.Message}"); } catch { }
        }
    }

    // ======================================================================
    // 토스트 알림
    // ======================================================================

    private void ShowToast(string message, ToastType type = ToastType.Info)
    {
        // Callable from any thread. Off the UI thread it reposts itself asynchronously, so the
        // send loop is not blocked.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => ShowToast(message, type));
            return;
        }

        const string success = "#16A34A";
        const string successBg = "#F0FDF4";
        const string warning = "#D97706";
        const string warningBg = "#FFFBEB";
        const string error = "#DC2626";
        const string errorBg = "#FEF2F2";
        const string info = "#2563EB";
        const string infoBg = "#EFF6FF";

        // Any type other than Success, Warning or Error uses the Info colors.
        var (accentColor, bgColor) = type switch
        {
            ToastType.Success => (success, successBg),
            ToastType.Warning => (warning, warningBg),
            ToastType.Error => (error, errorBg),
            _ => (info, infoBg),
        };

        // Accent bar for the grid's fixed 4-pixel first column; its rounded left corners match the
        // toast's.
        var accentBar = new Border
        {
            Width = 4,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accentColor)),
            CornerRadius = new CornerRadius(4, 0, 0, 4),
        };

        var text = new TextBlock
        {
            Text = message,
            FontSize = 12,
            FontWeight = FontWeights.Normal,
            Foreground = (SolidColorBrush)Application.Current.Resources["Text.Primary"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 400,
        };
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(14, 11, 18, 11),
        };
        stack.Children.Add(text);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        System.Windows.Controls.Grid.SetColumn(accentBar, 0);
        System.Windows.Controls.Grid.SetColumn(stack, 1);
        grid.Children.Add(accentBar);
        grid.Children.Add(stack);

        // Starts transparent and shifted 20 px down; the two animations below fade it in and slide
        // it into place.
        var toast = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgColor)),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 4, 0, 4),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12,
                Opacity = 0.15,
                ShadowDepth = 2,
                Direction = 270,
            },
            Child = grid,
            RenderTransform = new TranslateTransform(0, 20),
            Opacity = 0,
            MinWidth = 220,
        };

        // Toasts are appended to the container, so several can be shown at once.
        SendToastContainer.Children.Add(toast);

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        toast.BeginAnimation(OpacityProperty, fadeIn);

        var slideIn = new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(250))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        ((TranslateTransform)toast.RenderTransform).BeginAnimation(TranslateTransform.YProperty, slideIn);

        // Warnings stay 4 s and the others 3 s, followed by a 200 ms fade-out.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(type == ToastType.Warning ? 4 : 3),
        };
        timer.Tick += (_, _) =>
        {
            // Stopped at once so each toast fades out and is removed only one time.
            timer.Stop();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
            // Removal waits for the fade to complete, so the toast does not vanish abruptly.
            fadeOut.Completed += (_, _) => SendToastContainer.Children.Remove(toast);
            toast.BeginAnimation(OpacityProperty, fadeOut);
        };
        timer.Start();
    }

    // ======================================================================
    // Relay command
    // ======================================================================

    private sealed class RelayCmd : ICommand
    {
        private Action _execute;

        public RelayCmd(Action execute) => _execute = execute;
        public event EventHandler? CanExecuteChanged;
        /// <summary>
        /// Always executable, so the F-key bindings always reach ToggleTransmission, which performs
        /// its own checks.
        /// </summary>
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _execute();
    }
}
