/*
 * Runs the main window. It restores and saves window placement and the log panel height, mirrors
 * log entries into a text box, redraws the LED preview for the selected schedule entry, and
 * switches the navigation panels. Communication combos are filled in OnLoaded and
 * OnNetAdapterLoaded while _suppressCommSave and _suppressDbNetPersist are set, so the filling
 * does not write partial values to settings; later user edits go through SaveCommSettings. Several
 * handlers read private MainViewModel services by reflection on field names, and others resolve
 * services from App.Services to open tool windows. dbNet and DB300 calls run on Task.Run and send
 * their log callbacks back through Dispatcher.Invoke.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalnoDex.Desktop;

public partial class MainWindow : Window
{
    // MetroReader: 로그패널 헤더+최소간격 (ConnectionPanel 콘텐츠 영역 최소 보장)
    private const double LogPanelMinHeight = 50;
    /// <summary>
    /// Row height used when no saved log height can be read: OnDataContextChanged falls back to it
    /// when the settings service is unreachable, and _lastExpandedHeight starts from it.
    /// </summary>
    private const double LogPanelDefaultHeight = 150;
    private const double LogSplitterHeight = 6;
    /// <summary>
    /// A value of 0 makes CollapsedInitialHeight return Math.Max(current, MinHeight), so a
    /// collapsed first launch keeps the XAML height unless that height is below the minimum.
    /// </summary>
    private const double CollapsedInitialShrink = 0; // 접힌 시작: delta 만큼 창 높이 축소(초기 Height에 적용)
    /// <summary>
    /// Last pixel height of the expanded log row, kept at LogPanelMinHeight or more. It is captured
    /// on collapse and on close, reused when expanding, and saved as LogPanelHeight.
    /// </summary>
    private double _lastExpandedHeight = LogPanelDefaultHeight;
    /// <summary>
    /// Window height recorded just before a user collapse. The next user expand can restore exactly
    /// this height, and then the value is reset to 0.
    /// </summary>
    private double _expandedWindowHeight;
    /// <summary>
    /// Window height right after a user collapse. On expand, if the window is still within 1 px of
    /// it, the user has not resized in between and _expandedWindowHeight is reused.
    /// </summary>
    private double _collapsedWindowHeight;
    private DalnoDex.Desktop.Views.DbNetV2Window? _dbNetV2Window;
    private DalnoDex.Desktop.Views.Dcv2Window? _dcv2Window;
    private DalnoDex.Desktop.Views.LiveOutputWindow? _liveOutputWindow;
    /// <summary>
    /// Navigation panels in the order OnNavChanged hides them. The array stays empty until OnLoaded
    /// fills it, so radio events raised while the XAML is still loading do nothing.
    /// </summary>
    private Border[] _panels = Array.Empty<Border>();
    /// <summary>
    /// Debounces LedCanvas size changes. Each SizeChanged restarts the timer, so a burst of resizes
    /// redraws the preview once, 150 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _ledResizeTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Devices from the last dbNet search, held in the same order as the lstDbNetDevices items, so
    /// a list index picks the matching device.
    /// </summary>
    private readonly List<DalnoDex.Desktop.Services.DbNetDevice> _dbNetDevices = new();
    /// <summary>
    /// MAC of the device picked in the dbNet list. Set, Reset and the DB300 read and write use it
    /// as their target.
    /// </summary>
    private string _selectedMac = "";
    /// <summary>
    /// (value, display) pairs from DbNetService.GetNetworkSelections. The combo holds only the
    /// display text, and GetSelectedNetValue maps the combo index back to the value, so the list
    /// and the combo must always be rebuilt together.
    /// </summary>
    private List<(string value, string display)> _netSelections = new();

    // 공장 초기화 진행 중 재진입 가드
    private bool _factoryResetInProgress;

    public MainWindow()
    {
        // InitializeComponent must come first so the named controls exist before any handler below
        // can touch them.
        InitializeComponent();
        // The title is a fixed prefix, the version text and an optional worktree marker. In the
        // main checkout, or when path parsing fails, the marker is empty.
        Title = "GarbeVel V" + GetAppVersionText() + GetWorktreeTitleSuffix();
        // The view model is not assumed at construction. OnDataContextChanged does all view-model
        // wiring whenever a MainViewModel is assigned.
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        // PreviewKeyDown is a tunnelling event, so the window sees F12 before the focused child
        // control does, even while a text box has focus.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private static string GetAppVersionText()
    {
        // Prefers the informational version attribute when the assembly has one.
        var informational = typeof(MainWindow).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // Drops any build metadata after '+', so "1.4.2+build7" becomes "1.4.2". Text without '+'
        // is used whole.
        var version = informational?.Split('+')[0];
        if (!string.IsNullOrWhiteSpace(version))
        {
            return version;
        }

        return typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    // 떼어낸 worktree 폴더에서 실행하면 dev 앱(Project_DIBD_X)과 자기 식별 불가 → 제목에 경로 기반 구분자.
    // 리포명이 'dalnodex'일 때만 활성(다른 애플리케이션이 이 경로를 쓰는 경우의 오탐 방지).
    private static string GetWorktreeTitleSuffix()
    {
        try
        {
            // The worktree name is taken from the folder the app runs from. Any exception while
            // parsing the path gives an empty suffix, so building the title cannot fail the
            // constructor.
            var name = ResolveWorktreeName(AppContext.BaseDirectory);
            // A name such as "Task_Diagnostics" becomes " · [Task_Diagnostics]", appended after
            // the version.
            return string.IsNullOrEmpty(name) ? string.Empty : " · [" + name + "]";
        }
        catch
        {
            return string.Empty;
        }
    }

    // 경로에서 worktree 이름을 추출. 'dalnodex'(메인 체크아웃) 정확일치는 구분자 없음; 'dalnodex-' 접두면 접두 제외 suffix.
    // 구분자 기준 정확 일치라 AppContext.BaseDirectory만으로 호출자 수정 없이 재사용 가능.
    public static string ResolveWorktreeName(string basePath)
    {
        // A null or blank path gives an empty string and no marker.
        if (string.IsNullOrWhiteSpace(basePath))
            return string.Empty;
        // Splits on both separator characters and drops empty entries, so drive roots, doubled
        // separators and a trailing separator produce no blank segments.
        var segments = basePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        // Segments are checked from the root down, and the first match decides.
        // "D:\work\dalnodex-Fix\bin\Debug" gives "Fix". A path that meets an exact "dalnodex"
        // folder first returns empty, even if a later segment has the prefix.
        foreach (var seg in segments)
        {
            if (seg.Equals("dalnodex", StringComparison.OrdinalIgnoreCase))
                return string.Empty; // 메인 체크아웃 = 구분자 없음
            if (seg.StartsWith("dalnodex-", StringComparison.OrdinalIgnoreCase))
                return seg.Substring("dalnodex-".Length); // 예: "Task_Diagnostics"
        }
        // No matching segment anywhere means no marker.
        return string.Empty;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // Calls the base first so the window's native handle exists before WindowInteropHelper
        // reads it below.
        base.OnSourceInitialized(e);

        // SerialPortMonitor 핸들 등록 + BLE 포트 순차조회 (COM/BLE 드롭다운 초기화는 OnNetAdapterLoaded 담당, 패시브 갱신은 SerialPortMonitor가 처리)
        try
        {
            // Gives SerialPortMonitor this window's handle. Any failure, including a missing
            // service, is swallowed so window creation continues.
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            var hwnd = helper.Handle;
            var monitor = App.Services.GetRequiredService<DalnoDex.Desktop.Services.SerialPortMonitor>();
            monitor.RegisterHwnd(hwnd);
        }
        catch (Exception) { /* 핸들 등록 실패는 무시 */ }
        // The BLE port query runs on a thread-pool thread and is not awaited, so the window does
        // not wait for it. Its result is discarded and its errors are ignored.
        _ = Task.Run(() =>
        {
            try
            {
                var bleRes = App.Services.GetRequiredService<DalnoDex.Desktop.Services.BleBthPortResolver>();
                bleRes.GetBluetoothPorts();
            }
            catch { /* BLE 포트 조회 실패는 무시 */ }
        });

        // Without a reachable settings service, which happens when DataContext is not yet a
        // MainViewModel, position and height are not restored and the window keeps its XAML
        // values.
        var settingSvc = GetSettingServiceSafe();
        if (settingSvc is null) return;
        var s = settingSvc.Current;

        // The saved position is used only when both coordinates are non-negative and
        // IsOnVirtualScreen accepts them. Otherwise the window opens at its default position.
        if (s.WindowLeft >= 0 && s.WindowTop >= 0 && IsOnVirtualScreen(s.WindowLeft, s.WindowTop))
        {
            Left = s.WindowLeft;
            Top = s.WindowTop;
        }
        // A saved height below MinHeight, such as 0, counts as no saved height. A valid one is
        // capped at the work area height.
        bool hasSavedHeight = s.WindowHeight >= MinHeight;
        if (hasSavedHeight)
            Height = Math.Min(s.WindowHeight, SystemParameters.WorkArea.Height);

        // 저장된 높이가 없고 로그패널이 접힌 상태로 시작하면 창 높이를 수축폭만큼 축소
        // — 다음 실행부터는 저장된 높이 사용
        if (WindowState == WindowState.Normal)
        {
            // Defaults to expanded when no view model is available, and then
            // CollapsedInitialHeight returns the height unchanged.
            var isLogExpanded = (DataContext as MainViewModel)?.IsLogExpanded ?? true;
            Height = CollapsedInitialHeight(Height, CollapsedInitialShrink, isLogExpanded, hasSavedHeight, MinHeight);
        }
    }

    internal static double ComputeCollapseDelta(double logContentHeight, double lastExpandedHeight, double splitterHeight)
    {
        // The amount to shrink the window is the log box's measured height when it has one,
        // otherwise the remembered expanded height. For example, measured 0 and remembered 150
        // give 150.
        return logContentHeight > 0 ? logContentHeight : lastExpandedHeight;
    }

    internal static (double newHeight, double newDelta) ApplyCollapse(double currentHeight, double delta, double minHeight)
    {
        // Shrinks by delta but never below minHeight, and also returns how much it actually
        // shrank. 400 − 150 with a minimum of 300 gives (300, 100).
        double newHeight = Math.Max(currentHeight - delta, minHeight);
        return (newHeight, currentHeight - newHeight);
    }

    internal static double RestoreExpandedHeight(double expandedHeight, double fallbackHeight, double maxHeight, double minHeight)
    {
        // expandedHeight is used only if it is a real height (at least minHeight); otherwise
        // fallbackHeight is used. The result is then clamped into [minHeight, maxHeight]. Expanded
        // 0, fallback 900, max 800 and min 300 give 800. Math.Max runs last, so minHeight wins if
        // maxHeight is smaller.
        double height = expandedHeight >= minHeight ? expandedHeight : fallbackHeight;
        return Math.Max(Math.Min(height, maxHeight), minHeight);
    }

    // 접힌 상태로 처음 시작 시 콘텐츠 높이(Height) 계산:
    //   - 저장된 윈도우 높이가 없고(첫 실행) 로그패널이 접힘이면 → 현재 높이에서 수축폭만큼 감소
    //   - 그 외(이미 저장된 높이가 있음 / 로그패널 확장 상태)에는 현재 높이를 그대로 사용
    internal static double CollapsedInitialHeight(double currentHeight, double collapseShrink, bool isLogExpanded, bool hasSavedHeight, double minHeight)
    {
        // Only "collapsed and no saved height" shrinks the window. 600 with shrink 100 and minimum
        // 300 gives 500; any other combination returns 600 as is.
        if (!isLogExpanded && !hasSavedHeight)
            return Math.Max(currentHeight - collapseShrink, minHeight);
        return currentHeight;
    }

    private void ApplyLogPanelHeight(bool expanded, bool fromUserToggle = false)
    {
        // Returns without doing anything when the named log row is not available.
        if (LogRow == null) return;

        if (expanded)
        {
            // The row never opens smaller than LogPanelMinHeight, even if a smaller value was
            // remembered.
            double logHeight = Math.Max(_lastExpandedHeight, LogPanelMinHeight);
            // MetroReader MainWindow.cs OnLogToggleExpanded 대응: 토글 시 창 높이 조정 유지
            if (fromUserToggle && WindowState == WindowState.Normal)
            {
                // Fallback target is the current height plus the log row. Collapsed at 450 with a
                // 150 px log gives 600, before clamping.
                double deltaH = base.Height + logHeight;
                double maxH = SystemParameters.WorkArea.Height;
                // The stored pre-collapse height is reused only when no collapse was recorded (0),
                // or when the window is still within 1 px of its collapsed height. If the user
                // resized while collapsed, 0 is passed so RestoreExpandedHeight takes the
                // fallback.
                double expandedHeight = (_collapsedWindowHeight <= 0 || Math.Abs(base.Height - _collapsedWindowHeight) <= 1)
                    ? _expandedWindowHeight
                    : 0;
                // Capped by the work area height, so expanding never makes the window taller than
                // the usable screen area.
                base.Height = RestoreExpandedHeight(expandedHeight, deltaH, maxH, MinHeight);
                // Both records are cleared, so an expand without a preceding user collapse falls
                // back to current height plus log row.
                _expandedWindowHeight = 0;
                _collapsedWindowHeight = 0;
            }
            // A pixel height lets the splitter resize the row; the collapsed state uses Auto
            // instead.
            LogRow.Height = new GridLength(logHeight);
            SetLogChromeVisibility(true);
        }
        else
        {
            // The dragged height is remembered only if it is a pixel value of at least the
            // minimum, so an Auto row from an earlier collapse does not overwrite it.
            if (LogRow.Height.IsAbsolute && LogRow.Height.Value >= LogPanelMinHeight)
            {
                _lastExpandedHeight = LogRow.Height.Value;
            }
            // Read before the log box is hidden and the row set to Auto, while the value still
            // reflects the expanded layout.
            var actualLogH = rtbLog?.ActualHeight ?? 0;
            SetLogChromeVisibility(false);
            // Auto lets the row shrink to its remaining content, the splitter, which
            // SetLogChromeVisibility keeps visible.
            LogRow.Height = GridLength.Auto;
            // MetroReader MainWindow.cs OnLogToggleCollapsed 대응: 창 높이도 축소
            if (fromUserToggle && WindowState == WindowState.Normal)
            {
                // Stored so the next user expand can return to the exact pre-collapse height.
                _expandedWindowHeight = base.Height;
                double delta = ComputeCollapseDelta(actualLogH, _lastExpandedHeight, LogSplitterHeight);
                // For example, 600 minus a 150 delta gives 450, never going below MinHeight.
                base.Height = Math.Max(base.Height - delta, MinHeight);
                _collapsedWindowHeight = base.Height;
            }
            // MetroReader MainWindow.cs OnLogToggleCollapsed 대응: 상태 즉시 저장
            GetSettingServiceSafe()?.Update(s => s with { LogPanelHeight = _lastExpandedHeight });
        }
    }

    private void SetLogChromeVisibility(bool visible)
    {
        // Only the log text box is hidden. The splitter always stays visible and is only disabled
        // while collapsed, so it cannot be dragged then.
        var vis = visible ? Visibility.Visible : Visibility.Collapsed;
        if (rtbLog != null) rtbLog.Visibility = vis;
        if (LogSplitter != null) LogSplitter.Visibility = Visibility.Visible; // 항상 표시
        if (LogSplitter != null) LogSplitter.IsEnabled = visible; // 비표시 시 드래그 비활성화
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        // Communication fields are written first, whatever the window state.
        SaveCommSettings();

        var settingSvc = GetSettingServiceSafe();

        // Position and height are saved only in the Normal state, so maximized or minimized bounds
        // never become the restored size. In other states only a valid log row height is kept.
        if (WindowState == WindowState.Normal)
        {
            if (LogRow != null && LogRow.Height.IsAbsolute && LogRow.Height.Value >= LogPanelMinHeight)
            {
                _lastExpandedHeight = LogRow.Height.Value;
            }

            // Uses the same expanded default as startup when the view model is missing.
            var isExpanded = (DataContext as MainViewModel)?.IsLogExpanded ?? true;
            settingSvc?.Update(s => s with
            {
                WindowLeft = Left,
                WindowTop = Top,
                WindowHeight = Height,
                IsLogExpanded = isExpanded,
                LogPanelHeight = _lastExpandedHeight
            });
        }
        else
        {
            // 전체화면 상태에서 종료 — 로그패널 높이만 보존
            if (LogRow != null && LogRow.Height.IsAbsolute && LogRow.Height.Value >= LogPanelMinHeight)
            {
                settingSvc?.Update(s => s with { LogPanelHeight = LogRow.Height.Value });
            }
        }

        // LiveOutput 창 정리
        if (_liveOutputWindow is { IsVisible: true })
        {
            // The live output window is created without an Owner, so it is closed here explicitly.
            _liveOutputWindow.Close();
            _liveOutputWindow = null;
        }
    }

    private DalnoDex.Desktop.Services.SettingService? GetSettingServiceSafe()
    {
        // Returns null when DataContext is not a MainViewModel.
        if (DataContext is not MainViewModel vm) return null;
        // Reads the private "_settingService" field by reflection. A missing field or a value of
        // another type gives null, and callers then skip saving or restoring.
        var field = typeof(MainViewModel).GetField("_settingService",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        return field?.GetValue(vm) as DalnoDex.Desktop.Services.SettingService;
    }

    private static bool IsOnVirtualScreen(double x, double y)
    {
        var vl = SystemParameters.VirtualScreenLeft;
        var vt = SystemParameters.VirtualScreenTop;
        var vw = SystemParameters.VirtualScreenWidth;
        var vh = SystemParameters.VirtualScreenHeight;
        // Accepts a point with some margin. Left may be up to 100 px left of the virtual screen
        // but must leave 100 px on the right; top may be 10 px above it but must leave 50 px at
        // the bottom. A single 1920×1080 screen at 0,0 accepts x in [−100, 1820] and y in [−10,
        // 1030].
        return x >= vl - 100 && x <= vl + vw - 100 && y >= vt - 10 && y <= vt + vh - 50;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The panels exist only after InitializeComponent. Filling the array here enables
        // OnNavChanged.
        _panels = new[] { pnlConnect, pnlSetup, pnlSimulator, pnlEditor, pnlAdvanced };
        // Restore sets radios and combos whose change handlers would otherwise save half-restored
        // values. The finally block clears the flag even if restore throws.
        _suppressCommSave = true;
        try
        {
            // The server IP and RS485 lists must be filled before RestoreCommSettings, which
            // selects entries in them by matching.
            LoadServerIpList();
            LoadRs485AddrList();
            RestoreCommSettings();
        }
        finally
        {
            _suppressCommSave = false;
        }
        _ledResizeTimer.Tick += (_, _2) =>
        {
            // The timer stops itself on its tick, so it fires once per burst of resizes.
            _ledResizeTimer.Stop();
            if (DataContext is MainViewModel oVm) UpdateLedPreview(oVm.ScheduleVm);
        };
        LedCanvas.SizeChanged += (_, _1) =>
        {
            // Stop then Start restarts the 150 ms countdown on every size change.
            _ledResizeTimer.Stop();
            _ledResizeTimer.Start();
        };
    }

    // DbNet 도구창 — 메인 창 오른쪽에 열기(이미 열려 있으면 앞으로)
    private void OnDbNetV2Open(object sender, RoutedEventArgs e)
    {
        // Reuses the open window instead of creating a second one. A closed window reports
        // IsVisible false, so a new one is then built.
        if (_dbNetV2Window is { IsVisible: true })
        {
            _dbNetV2Window.Activate();
            return;
        }

        var vm = App.Services.GetRequiredService<DbNetV2ViewModel>();
        // Opens at the main window's right edge and the same top. It has no Owner, so it can fall
        // behind the main window and does not close with it.
        _dbNetV2Window = new DalnoDex.Desktop.Views.DbNetV2Window(vm)
        {
            Left = Left + ActualWidth,
            Top = Top
        };
        _dbNetV2Window.Show();
    }

    // DalnoDex 모니터링 창 열기(이미 열려 있으면 앞으로)
    private void OnDcv2Open(object sender, RoutedEventArgs e)
    {
        if (_dcv2Window is { IsVisible: true })
        {
            _dcv2Window.Activate();
            return;
        }

        var vm = App.Services.GetRequiredService<Dcv2ViewModel>();
        // Owner makes it stay above the main window, minimize with it and close with it.
        _dcv2Window = new DalnoDex.Desktop.Views.Dcv2Window(vm)
        {
            Owner = this
        };
        _dcv2Window.Show();
    }

    // Live Output 창 토글 — 입력탭에서 메인화면 출력을 실시간 확인
    private void OnLiveOutputToggle(object sender, RoutedEventArgs e)
    {
        // Works as a toggle: a visible window is closed and forgotten, otherwise one is opened.
        if (_liveOutputWindow is { IsVisible: true })
        {
            _liveOutputWindow.Close();
            _liveOutputWindow = null;
            return;
        }
        OpenLiveOutputWindow();
    }

    // Live Output 창 열기(이미 열려 있으면 앞으로)
    private void OpenLiveOutputWindow()
    {
        if (_liveOutputWindow is { IsVisible: true })
        {
            _liveOutputWindow.Activate();
            return;
        }
        // Builds a new window each time; the view model comes from the container.
        var vm = App.Services.GetRequiredService<LiveOutputViewModel>();
        _liveOutputWindow = new DalnoDex.Desktop.Views.LiveOutputWindow(vm);
        _liveOutputWindow.Show();
        // IsWindowOpen is set only after Show.
        vm.IsWindowOpen = true;
        // 출력 프레임이 아직 없을 때만 초기 패턴 표시
        var frameSvc = App.Services.GetRequiredService<DalnoDex.Desktop.Services.Preview.LiveOutputFrameService>();
        // The init pattern starts only while the frame service has no latest frame, so opening the
        // window does not overwrite existing output.
        if (frameSvc.Latest == null)
            frameSvc.StartInitPattern("창열기");
    }

    private void OnThemeSwatchClick(object sender, RoutedEventArgs e)
    {
        // Each swatch button carries its ThemeSwatch as DataContext, and the click forwards that
        // swatch's Id.
        if (sender is Button { DataContext: ThemeSwatch swatch }
            && DataContext is MainViewModel vm)
        {
            vm.SelectTheme(swatch.Id);
        }
    }

    private void OnNavChanged(object? sender, RoutedEventArgs? e)
    {
        // Returns while the panels are not yet known, before OnLoaded.
        if (_panels.Length == 0) return;
        // Hides every panel, then shows the one whose radio is checked. If no radio is checked,
        // all stay hidden.
        foreach (var p in _panels) p.Visibility = Visibility.Collapsed;
        if (rbConnect.IsChecked == true) pnlConnect.Visibility = Visibility.Visible;
        else if (rbSetup.IsChecked == true) pnlSetup.Visibility = Visibility.Visible;
        else if (rbSimulator.IsChecked == true) pnlSimulator.Visibility = Visibility.Visible;
        else if (rbEditor.IsChecked == true)
        {
            pnlEditor.Visibility = Visibility.Visible;
            // 에디터 탭 진입 시 LED 프리뷰 재렌더 (레이아웃 패스 후)
            // 팝업 편집창 저장 후 LED 미리보기에 최신 텍스트 반영
            Dispatcher.InvokeAsync(() =>
            {
                // At Loaded priority the panel has been laid out, so LedCanvas has a size.
                // Otherwise UpdateLedPreview would only reschedule itself.
                if (DataContext is MainViewModel editVm) UpdateLedPreview(editVm.ScheduleVm);
            }, DispatcherPriority.Loaded);
        }
        else if (rbAdvanced.IsChecked == true)
        {
            // ResetBoardSettings runs on every entry into this tab, not only the first.
            pnlAdvanced.Visibility = Visibility.Visible;
            // 코드출력 탭에서 Brightness/VST 자동 로드 (실시간 관리 Brightness와 독립)
            if (DataContext is MainViewModel advVm) advVm.SettingsVm.ResetBoardSettings();
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a MainViewModel triggers wiring; other values and null are ignored.
        if (e.NewValue is MainViewModel vm)
        {
            // Schedule selection changes redraw the preview through OnSchedulePropertyChanged.
            vm.ScheduleVm.PropertyChanged += OnSchedulePropertyChanged;
            UpdateLedPreview(vm.ScheduleVm);

            // 세팅복원
            var settingSvc = GetSettingServiceSafe();
            // Uses the saved log height, or the default when the settings service is unreachable.
            var savedH = settingSvc?.Current.LogPanelHeight ?? LogPanelDefaultHeight;
            // _lastExpandedHeight를 저장값으로 먼저 설정(첫 토글 시 대비)
            _lastExpandedHeight = Math.Max(savedH, LogPanelMinHeight);
            // Applied without fromUserToggle, so only the row changes. The window height is left
            // to OnSourceInitialized at startup.
            ApplyLogPanelHeight(vm.IsLogExpanded);

            // 로그 펼침 상태 변경 감지
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(MainViewModel.IsLogExpanded))
                {
                    // Later toggles pass fromUserToggle, so the window grows or shrinks with the
                    // panel.
                    ApplyLogPanelHeight(vm.IsLogExpanded, fromUserToggle: true);
                }
            };

            // 초기 로그 표시 및 실시간 로그 감시
            vm.Logs.CollectionChanged += (_, e) => Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                // Entries may be added off the UI thread, so the update is queued on the
                // dispatcher. Added items are appended and Reset clears the box; removals and
                // replacements are not mirrored.
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null)
                {
                    foreach (LogEntry entry in e.NewItems) AppendLogEntry(entry);
                }
                else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                    rtbLog.Document.Blocks.Clear();
            });

            // Replays entries already in the collection, so the box starts with the existing
            // history.
            foreach (var entry in vm.Logs)
                AppendLogEntry(entry);

            vm.SettingsVm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(SettingsViewModel.SelectedSignalIndex))
                {
                    // Deferred with InvokeAsync so the list has updated its selection before
                    // ScrollIntoView runs.
                    Dispatcher.InvokeAsync(() =>
                    {
                        var selected = lstSignals.SelectedItem;
                        if (selected != null)
                            lstSignals.ScrollIntoView(selected);
                    });
                }
            };

            // 통신탭 속도 탐지 후 속도값을 콤보박스에 동기화
            vm.SettingsVm.SerialBaudSynced += newBps =>
            {
                Dispatcher.InvokeAsync(() =>
                {
                    // The flag keeps OnCommSettingChanged from saving while the code itself
                    // selects or adds the detected rate; finally clears it.
                    _suppressCommSave = true;
                    try
                    {
                        var newText = newBps.ToString();
                        bool found = false;
                        // Items are matched by text, so a detected 57600 selects the item whose
                        // content is "57600".
                        for (int i = 0; i < cmbBaud.Items.Count; i++)
                        {
                            if (cmbBaud.Items[i] is ComboBoxItem cbi && cbi.Content?.ToString() == newText)
                            {
                                cmbBaud.SelectedIndex = i;
                                found = true;
                                break;
                            }
                        }

                        // A rate not in the list, for example 250000, is appended as a new item
                        // and selected, so the combo always shows the detected speed.
                        if (!found)
                        {
                            var newItem = new ComboBoxItem { Content = newText };
                            cmbBaud.Items.Add(newItem);
                            cmbBaud.SelectedItem = newItem;
                        }
                    }
                    finally
                    {
                        _suppressCommSave = false;
                    }
                });
            };

            // 마지막 스케줄 저장본 불러와 에디터에 표시
            Dispatcher.InvokeAsync(vm.ScheduleVm.TryRestoreLastSchedule, DispatcherPriority.Background);
        }
    }

    // --- Main toolbar ---
    private SettingsViewModel? SettingsVm => (DataContext as MainViewModel)?.SettingsVm;

    // --- Footer 버튼 ---

    private async void OnControllerRestart(object sender, RoutedEventArgs e)
    {
        // Asks before checking DataContext, and a declined confirm returns without touching the
        // view model.
        if (!await DalnoDex.Desktop.Services.DialogService.Instance.ShowConfirmAsync(
                "컨트롤러 재시작", "컨트롤러를 재시작하시겠습니까?"))
            return;

        if (DataContext is not MainViewModel vm) return;
        // Runs RestartCommand through its async path and waits for it to finish.
        await vm.RestartCommand.ExecuteAsync(null);
    }

    // 공장 초기화 — 펌웨어 지원 여부 확인 후 강도(강력/소프트) 선택, 대상 확인 후 전송.
    // RS485 주소가 ASCII 범위(0~15)를 벗어나면 다른 보드가 초기화될 수 있어 전송 전에 차단한다.
    private async void OnControllerFactoryReset(object sender, RoutedEventArgs e)
    {
        // The guard is set before the first await, so clicks during the dialogs return at once.
        // finally clears it on every exit, including cancel and the early returns.
        if (_factoryResetInProgress) return;
        if (DataContext is not MainViewModel vm) return;

        _factoryResetInProgress = true;
        try
        {
            bool softSupported;
            try
            {
                // If the capability probe fails, the failure is logged and treated as unsupported,
                // so only the hard option stays enabled.
                softSupported = await vm.IsSoftFactoryResetSupportedAsync(default);
            }
            catch (Exception ex)
            {
                vm.LogServiceInstance.Warn("[공장초기화] 펌웨어 capability 확인 실패 — Level 1만 허용: " + ex.Message);
                softSupported = false;
            }

            var s = vm.SettingServiceInstance.Current;
            // The RS485 address check comes before any dialog, so nothing is offered for an
            // address outside 0–15.
            if (s.IsRs485 && !DalnoDex.Desktop.Services.MessageService.IsFactoryResetAddressValid(s))
            {
                // Shows which board would really receive the command: address 20 & 15 = 4, so the
                // toast names board 4.
                var effectiveAddr = s.Rs485AddrNum & 15;
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                    $"RS485 주소 {s.Rs485AddrNum}은 ASCII 범위(0~15)를 벗어납니다. 이대로 보내면 주소 {effectiveAddr}번 보드가 초기화됩니다. 주소를 0~15로 바꾼 뒤 다시 시도하세요.",
                    DalnoDex.Desktop.Services.ToastType.Error);
                vm.LogServiceInstance.Error($"[공장초기화] RS485 주소 {s.Rs485AddrNum} 범위 초과 — 차단(실효 주소 {effectiveAddr}로 다른 보드 초기화 위험).");
                return;
            }

            var levelMessage = softSupported
                ? "초기화 강도를 선택하세요.\n\n• 강력 초기화: MAC/암호만 보존, 그 외 전부 기본값\n• 소프트 초기화: 스케줄·실시간 메시지만 초기화(LAN/IP·폰트·화면크기 보존)"
                : "이 컨트롤러(구버전 펌웨어)는 강력 초기화만 지원합니다.\n\n• 강력 초기화: MAC/암호만 보존, 그 외 전부 기본값\n\n소프트 초기화는 V3.6.1 이상 펌웨어에서만 가능합니다.";
            // Without soft support, option index 1 is disabled and nothing is preselected (−1).
            // With it, soft (1) is the default.
            var disabledOptions = softSupported ? null : new HashSet<int> { 1 };
            var choice = await DalnoDex.Desktop.Services.DialogService.Instance.ShowChoiceAsync(
                "공장 초기화 — 강도 선택", levelMessage,
                new[] { "강력 초기화", "소프트 초기화" },
                softSupported ? 1 : -1, disabledOptions, null, "취소");
            // A negative choice means the user cancelled.
            if (choice < 0)
                return;

            // Index 1 means soft; index 0 means hard.
            var level = choice == 1
                ? DibdProtocol.Protocol.FactoryResetLevel.Soft
                : DibdProtocol.Protocol.FactoryResetLevel.Hard;
            var target = DescribeConnectionTarget(vm);

            string confirmTitle, confirmMessage, confirmButton;
            // Soft and hard get separate titles, texts and button labels; the hard text also warns
            // that it cannot be undone.
            if (level != DibdProtocol.Protocol.FactoryResetLevel.Hard)
            {
                confirmMessage = "대상: " + target + "\n\n스케줄·실시간 메시지 등 사용자 영역만 초기화합니다. LAN/IP·폰트·보드기능·화면크기는 보존됩니다.\n진행할까요?";
                confirmButton = "소프트 초기화";
                confirmTitle = "소프트 초기화 확인";
            }
            else
            {
                confirmMessage = "대상: " + target + "\n\nMAC/암호만 보존하고 LAN/IP·폰트·보드기능·표출설정·화면크기·콘텐츠가 모두 기본값으로 초기화됩니다.\n되돌릴 수 없습니다. 진행할까요?";
                confirmButton = "강력 초기화";
                confirmTitle = "강력 초기화 확인";
            }

            // The second dialog has a single action button, and a negative result cancels before
            // anything is sent.
            if (await DalnoDex.Desktop.Services.DialogService.Instance.ShowChoiceAsync(
                    confirmTitle, confirmMessage, new[] { confirmButton },
                    -1, null, new HashSet<int> { 0 }, "취소") < 0)
                return;

            // The result of the send is shown by ShowFactoryResetOutcome.
            ShowFactoryResetOutcome(await vm.ExecuteFactoryResetAsync(level, default));
        }
        finally
        {
            _factoryResetInProgress = false;
        }
    }

    // 장치 대상 표시 — 현재 연결 설정을 그대로 드러내고, RS485면 실효 주소(0~15)를 덧붙인다.
    private static string DescribeConnectionTarget(MainViewModel vm)
    {
        var s = vm.SettingServiceInstance.Current;
        string link = DalnoDex.Desktop.Services.MessageService.DescribeLink(s);
        // Shows the effective RS485 address, so a stored 18 is shown as 2 (18 & 15).
        if (s.IsRs485)
            link += $", RS485 주소 {s.Rs485AddrNum & 15}";
        return link;
    }

    // 결과 피드백 — Toast: success/warning/error 레벨별.
    private const string FactoryResetOkMessage =
        "공장 초기화 완료 — 컨트롤러가 재부팅됩니다.";

    private static void ShowFactoryResetOutcome(DibdProtocol.Protocol.FactoryResetOutcome outcome)
    {
        // Each known outcome maps to one toast and level. A value not listed here shows nothing.
        switch (outcome)
        {
            case DibdProtocol.Protocol.FactoryResetOutcome.Ok:
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                    FactoryResetOkMessage, DalnoDex.Desktop.Services.ToastType.Success);
                break;
            case DibdProtocol.Protocol.FactoryResetOutcome.SentNoResponse:
                // No response is a warning, not an error, and asks the user to check for a reboot
                // and reconnect.
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                    "초기화 명령을 전송했으나 응답을 확인하지 못했습니다. 컨트롤러 재부팅 여부를 확인하고, 다시 연결해 주세요.",
                    DalnoDex.Desktop.Services.ToastType.Warning);
                break;
            case DibdProtocol.Protocol.FactoryResetOutcome.Rejected:
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                    "공장 초기화 실패 — 컨트롤러가 거부했습니다(Flash 저장 실패 등).",
                    DalnoDex.Desktop.Services.ToastType.Error);
                break;
            case DibdProtocol.Protocol.FactoryResetOutcome.SendFailed:
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                    "공장 초기화 전송 실패 — 컨트롤러 연결을 확인하세요.",
                    DalnoDex.Desktop.Services.ToastType.Error);
                break;
            case DibdProtocol.Protocol.FactoryResetOutcome.Unsupported:
                // 펌웨어가 소프트 초기화를 지원하지 않음
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                    "소프트 초기화는 V3.6.1 이상 펌웨어에서만 가능합니다. 강력 초기화를 사용하세요.",
                    DalnoDex.Desktop.Services.ToastType.Warning);
                break;
            case DibdProtocol.Protocol.FactoryResetOutcome.AddressInvalid:
                // ASCII 주소 부적합(0~15 밖) — 전송 전 중단
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                    "RS485 주소가 ASCII 범위(0~15)를 벗어나 초기화를 보내지 않았습니다. 주소를 0~15로 바꾸세요.",
                    DalnoDex.Desktop.Services.ToastType.Error);
                break;
        }
    }

    private void OnDiagnostics(object sender, RoutedEventArgs e)
    {
        // Both view models come from the container. ShowDialog is modal, so this handler returns
        // only after the window closes.
        var diagnosticsVm = App.Services.GetRequiredService<DalnoDex.Desktop.ViewModels.DiagnosticsViewModel>();
        var settingsVm = App.Services.GetRequiredService<DalnoDex.Desktop.ViewModels.SettingsViewModel>();
        var win = new DalnoDex.Desktop.Views.DiagnosticsWindow(diagnosticsVm, settingsVm)
        {
            Owner = this
        };
        win.ShowDialog();
    }

    /// <summary>입력탭 정보문구 설정 창</summary>
    private void OnInfoTextSettings(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The info text window is given only the settings view model.
        var win = new DalnoDex.Desktop.Views.InfoTextSettingsWindow(vm.SettingsVm)
        {
            Owner = this
        };
        win.ShowDialog();
    }

    private void OnSerialMonitor(object sender, RoutedEventArgs e)
    {
        // Opens beside the main window with the same top and height. It has no Owner and is a new
        // instance on each click.
        var win = new DalnoDex.Desktop.Views.SerialMonitorWindow
        {
            Left = Left + ActualWidth,
            Top = Top,
            Height = ActualHeight
        };
        win.Show();
    }

    private (DalnoDex.Desktop.Services.MessageService msg, DalnoDex.Desktop.Services.LogService log, DalnoDex.Desktop.Services.ConnectionService conn)? GetServices()
    {
        // Only a missing MainViewModel gives null. The null-forgiving casts below throw if a field
        // is missing or holds null.
        if (DataContext is not MainViewModel vm) return null;
        var msgField = typeof(MainViewModel).GetField("_messageService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var logField = typeof(MainViewModel).GetField("_logService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var msg = (DalnoDex.Desktop.Services.MessageService)msgField!.GetValue(vm)!;
        var log = (DalnoDex.Desktop.Services.LogService)logField!.GetValue(vm)!;
        // The connection service comes from the container, not from the view model.
        var conn = App.Services.GetRequiredService<DalnoDex.Desktop.Services.ConnectionService>();
        return (msg, log, conn);
    }

    private void OnDisplaySpeed(object sender, RoutedEventArgs e)
    {
        var svcs = GetServices();
        if (svcs == null) return;
        // The setting windows below follow the same pattern: services from GetServices, owned by
        // this window, shown modally.
        var w = new DalnoDex.Desktop.Views.DisplaySpeedWindow(svcs.Value.msg, svcs.Value.conn) { Owner = this };
        w.ShowDialog();
    }

    private void OnBlinkCount(object sender, RoutedEventArgs e)
    {
        var svcs = GetServices();
        if (svcs == null) return;
        var w = new DalnoDex.Desktop.Views.BlinkCountWindow(svcs.Value.msg, svcs.Value.conn) { Owner = this };
        w.ShowDialog();
    }

    private void OnOffset(object sender, RoutedEventArgs e)
    {
        var svcs = GetServices();
        if (svcs == null) return;
        var w = new DalnoDex.Desktop.Views.OffsetWindow(svcs.Value.msg, svcs.Value.conn) { Owner = this };
        w.ShowDialog();
    }

    private void OnFontWeight(object sender, RoutedEventArgs e)
    {
        var svcs = GetServices();
        if (svcs == null) return;
        var w = new DalnoDex.Desktop.Views.FontWeightWindow(svcs.Value.msg, svcs.Value.conn) { Owner = this };
        w.ShowDialog();
    }

    private void OnAfterimageDelay(object sender, RoutedEventArgs e)
    {
        var svcs = GetServices();
        if (svcs == null) return;
        // This window also receives the log service.
        var w = new DalnoDex.Desktop.Views.AfterimageDelayWindow(svcs.Value.msg, svcs.Value.log, svcs.Value.conn) { Owner = this };
        w.ShowDialog();
    }

    private void OnBgSchedule(object sender, RoutedEventArgs e)
    {
        var svcs = GetServices();
        if (svcs == null) return;
        var w = new DalnoDex.Desktop.Views.BgScheduleWindow(svcs.Value.msg, svcs.Value.conn) { Owner = this };
        w.ShowDialog();
    }

    private void OnRelay(object sender, RoutedEventArgs e)
    {
        var svcs = GetServices();
        if (svcs == null) return;
        var w = new DalnoDex.Desktop.Views.RelayWindow(svcs.Value.msg, svcs.Value.conn) { Owner = this };
        w.ShowDialog();
    }

    private void OnHubMode(object sender, RoutedEventArgs e)
    {
        var svcs = GetServices();
        if (svcs == null) return;
        // Hub mode gets the message and log services but not the connection service.
        var w = new DalnoDex.Desktop.Views.HubModeWindow(svcs.Value.msg, svcs.Value.log) { Owner = this };
        w.ShowDialog();
    }

    private void OnWwwImage(object sender, RoutedEventArgs e)
    {
        var svcs = GetServices();
        if (svcs == null) return;
        // The firmware service comes from the container; the message and log services come from
        // the view model.
        var firmwareService = App.Services.GetRequiredService<DalnoDex.Desktop.Services.FirmwareService>();
        var w = new DalnoDex.Desktop.Views.WwwImageWindow(firmwareService, svcs.Value.msg, svcs.Value.log)
        {
            Owner = this
        };
        w.ShowDialog();
    }

    // --- Ping (직접 구현) ---

    private async void OnPing(object sender, RoutedEventArgs e)
    {
        // The target IP is the client TCP field, trimmed; an empty field only logs a prompt.
        var ip = txtClientIP.Address.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            Log("Ping: IP를 입력하세요");
            return;
        }
        var btn = (Button)sender;
        // The button is disabled for the whole four-ping run so it cannot start twice, and it is
        // re-enabled after the summary.
        btn.IsEnabled = false; // 비차단 - UI 유지하며 ping
        Log($"Ping {ip} (32 bytes × 4)...");

        var pinger = new Ping();
        var sent = 0;
        var received = 0;
        var times = new List<long>();

        for (int i = 0; i < 4; i++)
        {
            sent++;
            try
            {
                // Send blocks for up to 2000 ms, so it runs on the thread pool. The await returns
                // to the UI thread for logging.
                var reply = await Task.Run(() => pinger.Send(ip, 2000));
                if (reply.Status == IPStatus.Success)
                {
                    received++;
                    times.Add(reply.RoundtripTime);
                    // TTL is shown as 0 when the reply has no options.
                    Log($"  Reply from {ip}: bytes=32 time={reply.RoundtripTime}ms TTL={reply.Options?.Ttl ?? 0}");
                }
                else
                {
                    Log($"  Request timed out.");
                }
            }
            catch (Exception ex)
            {
                // An exception counts as a lost packet, because sent was already incremented.
                Log($"  Ping 실패: {ex.InnerException?.Message ?? ex.Message}");
            }

            // The 500 ms gap comes only between attempts, not after the fourth.
            if (i < 3)
            {
                await Task.Delay(500); // 비차단 - UI 유지
            }
        }

        var lost = sent - received;
        // Whole-number percentage, rounded down: 4 sent and 1 received gives 3 lost and 75%.
        var lossRate = sent > 0 ? (lost * 100 / sent) : 0;
        Log($"Ping 결과: 전송={sent}, 수신={received}, 손실={lost} ({lossRate}%)");
        // Min, max and average cover successful replies only and are skipped if none arrived.
        if (times.Count > 0)
            Log($"  최소={times.Min()}ms, 최대={times.Max()}ms, 평균={times.Average():F0}ms");

        btn.IsEnabled = true;
    }

    // --- 고급설정 Custom ---

    // 사용자지정 신호 창 열기
    private void OnCustomSignal(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // A new owned, non-modal window opens on each click.
            var win = new Views.CustomSignalWindow(vm.SettingsVm) { Owner = this };
            win.Show();
        }
    }

    // 출력 신호 필터 창 — 비모달, 열려 있으면 앞으로.
    private Views.SignalFilterWindow? _signalFilterWindow;

    private void OnSignalFilter(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // Only one filter window at a time; a visible one is brought forward.
        if (_signalFilterWindow is { IsVisible: true })
        {
            _signalFilterWindow.Activate();
            return;
        }

        _signalFilterWindow = new Views.SignalFilterWindow(vm.SettingsVm) { Owner = this };
        // Closed clears the field, so the next click creates a fresh window.
        _signalFilterWindow.Closed += (_, _) => _signalFilterWindow = null;
        _signalFilterWindow.Show();
    }

    // SignalTable 더블클릭 → 해당 신호 즉시 전송
    private void OnSignalDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // CanExecute is checked first, so a double-click when nothing can be sent does nothing.
        if (DataContext is MainViewModel vm && vm.SettingsVm.SendDisplaySignalCommand.CanExecute(null))
            vm.SettingsVm.SendDisplaySignalCommand.Execute(null);
    }

    private void CopyAllLogs_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.Logs.Count > 0)
        {
            // Copies from vm.Logs, so it includes Temp entries that AppendLogEntry does not show.
            Clipboard.SetText(string.Join(Environment.NewLine, vm.Logs.Select(x => x.ToString())));
        }
    }

    private void AppendLogEntry(LogEntry entry)
    {
        // 대량 출력 시 임시는 생략, 정식은 보존
        if (entry.Level == LogLevel.Temp)
            return;

        // One paragraph per entry with zero margin, so entries appear as dense single lines.
        var para = new Paragraph { Margin = new Thickness(0) };
        var run = new Run(entry.ToString());

        // 레벨별 색상 설정
        switch (entry.Level)
        {
            case LogLevel.Warning:
                // SetResourceReference keeps the colour bound to the resource key, so a theme
                // change recolours lines already shown.
                run.SetResourceReference(Run.ForegroundProperty, "Log.Warning");
                break;
            case LogLevel.Error:
                run.SetResourceReference(Run.ForegroundProperty, "Log.Error");
                break;
            default:
                run.SetResourceReference(Run.ForegroundProperty, "Text.Secondary");
                break;
        }

        para.Inlines.Add(run);
        rtbLog.Document.Blocks.Add(para);

        // 최대 5000줄 유지
        while (rtbLog.Document.Blocks.Count > 5000 && rtbLog.Document.Blocks.FirstBlock != null)
        {
            // Removes the oldest paragraphs first, keeping the newest 5000. Adding the 5001st
            // entry removes exactly one.
            rtbLog.Document.Blocks.Remove(rtbLog.Document.Blocks.FirstBlock);
        }

        // 스크롤 다운 (로그 영역에 마우스 캡처가 없을 경우)
        if (!rtbLog.IsMouseCaptureWithin)
        {
            // Auto-scroll is skipped while mouse capture is inside the box, for example while the
            // user drags its scrollbar or selects text.
            rtbLog.ScrollToEnd();
        }
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject obj)
    {
        // Depth-first search of the visual tree: each child is tested, then searched before its
        // next sibling. The first ScrollViewer found is returned, or null when none exists.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);
            if (child is ScrollViewer sv) return sv;
            var found = FindScrollViewer(child);
            if (found != null) return found;
        }
        return null;
    }

    // --- LED preview ---

    private void OnSchedulePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only SelectedIndex changes redraw; other schedule properties are ignored.
        if (e.PropertyName == nameof(ScheduleViewModel.SelectedIndex) && sender is ScheduleViewModel svm)
        {
            // Invoke is synchronous and marshals to the UI thread, so the event may be raised from
            // any thread.
            Dispatcher.Invoke(() => UpdateLedPreview(svm));
        }
    }

    private void UpdateLedPreview(ScheduleViewModel svm)
    {
        if (LedCanvas == null || DataContext is not MainViewModel mainVm) return;
        // A zero-sized canvas means the editor is hidden or not yet laid out. It retries at Loaded
        // priority only while the editor panel is visible; otherwise it returns, and OnNavChanged
        // redraws when the tab is entered.
        if (LedCanvas.ActualWidth < 1 || LedCanvas.ActualHeight < 1)
        {
            // DispatcherPriority.Loaded: ActualWidth 설정은 Loaded 우선순위에서 완료되므로 Background(이전)보다 Loaded(이후)가 필요
            if (pnlEditor.Visibility == Visibility.Visible)
                Dispatcher.InvokeAsync(() => UpdateLedPreview(svm), DispatcherPriority.Loaded);
            return;
        }

        int ledW = mainVm.LedPixelWidth;
        int ledH = mainVm.LedPixelHeight;
        int idx = svm.SelectedIndex;

        // An index out of range, such as −1 when nothing is selected, renders an empty canvas.
        if (idx < 0 || idx >= svm.Entries.Count)
        {
            LedRenderer.Render(LedCanvas, ledW, ledH, "", 0);
            return;
        }

        var entry = svm.Entries[idx];

        // 정보문구(FileType 1): 정보문구 1/2페이지 섹션을 블록으로 변환해 합성
        if (entry.FileType == 1) // Text(페이지문구)
        {
            // Both info pages are converted, missing sections are skipped, and placeholder text is
            // shown if neither page yields a block.
            var infoBlocks = new List<EditorTextBlock>();
            for (int pg = 0; pg < 2; pg++)
            {
                var b = MarkerToBlockConverter.InfoTextSectionToBlock(mainVm.SettingsVm.GetInfoTextSection(pg));
                if (b != null) infoBlocks.Add(b);
            }
            if (infoBlocks.Count > 0)
            {
                var bmp = DalnoDex.Desktop.Services.BmpLedConverter.RenderAllBlocks(infoBlocks.ToArray(), ledW, ledH);
                LedRenderer.RenderRgb332Fit(LedCanvas, ledW, ledH, bmp);
                return;
            }
            LedRenderer.RenderFit(LedCanvas, ledW, ledH, "(빈 정보문구)", 0);
            return;
        }

        // page 모드는 시뮬레이터 슬롯으로 페이지에 합성(표출설정 반영)
        if (entry.FileType == 2)
        {
            // The page number comes from the marker when positive, otherwise from the entry index:
            // marker 0 with index 5 gives page 5.
            int p = entry.MarkerPageNumber > 0 ? entry.MarkerPageNumber : entry.Index;
            var slots = mainVm.SimulatorVm.SnapshotPageSlots(p);
            var sections = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<byte, DibdProtocol.Model.DisplayMessageSpec>();
            // Checks slots 0–2 and skips null slots, slots with repeat "Off", and slots with empty
            // text. The rest become sections keyed by slot index.
            for (byte i = 0; i < 3; i++)
            {
                if (slots[i] == null || slots[i].RepeatKey == "Off" || string.IsNullOrEmpty(slots[i].MessageText)) continue;
                sections[i] = DalnoDex.Desktop.ViewModels.SimulatorViewModel.SlotToDisplayMessageSpec(slots[i], 1, i);
            }
            if (sections.Count > 0)
            {
                // A null bitmap means no font group renderers are loaded, and a font message is
                // drawn instead.
                var bmp = RenderWithBoardRenderer(sections.ToImmutable(), ledW, ledH);
                if (bmp != null)
                    LedRenderer.RenderRgb332Fit(LedCanvas, ledW, ledH, bmp);
                else
                    LedRenderer.RenderFit(LedCanvas, ledW, ledH, "(폰트 로드 실패 — Font\\ 폴더·폰트 설정 확인)", 0);
            }
            else
            {
                LedRenderer.RenderFit(LedCanvas, ledW, ledH, $"(페이지 {p} 빈 슬롯)", 0);
            }
            return;
        }

        // Image / GIF animation: render .dat from FileName
        if (!string.IsNullOrEmpty(entry.FileName))
        {
            // ANI: parse .ani header directly
            if (System.IO.Path.GetExtension(entry.FileName).ToLowerInvariant() == ".ani" &&
                System.IO.File.Exists(entry.FileName))
            {
                try
                {
                    // The .ani file is read whole. Width is little-endian in bytes 4–5 and height
                    // in bytes 6–7, and pixels follow the header at one byte each. A 64×32 frame
                    // needs 2048 bytes after the header. Truncated data, zero sizes or a read
                    // error fall through to the .dat path.
                    var abAll = System.IO.File.ReadAllBytes(entry.FileName);
                    if (abAll.Length > DibdProtocol.Image.AniFileBuilder.HeaderSize)
                    {
                        int rawW = abAll[4] | (abAll[5] << 8);
                        int rawH = abAll[6] | (abAll[7] << 8);
                        int need = rawW * rawH;
                        if (abAll.Length >= DibdProtocol.Image.AniFileBuilder.HeaderSize + need && rawW > 0 && rawH > 0)
                        {
                            var rgb = new byte[need];
                            Array.Copy(abAll, DibdProtocol.Image.AniFileBuilder.HeaderSize, rgb, 0, need);
                            LedRenderer.RenderRgb332Fit(LedCanvas, rawW, rawH, rgb);
                            return;
                        }
                    }
                }
                catch { /* fall through to .dat */ }
            }

            // LoadDatForPreview handles every file name, including .ani files that fell through. A
            // null result continues to the text path.
            var pv = mainVm.LoadDatForPreview(entry.FileName);
            if (pv.HasValue)
            {
                var (bitmapW, bitmapH, bitmapData) = pv.Value;
                // Crop to LED size if image is larger
                if (bitmapW > ledW || bitmapH > ledH)
                {
                    // Cropping keeps the top-left part. A 128×32 image on a 64×32 LED copies the
                    // first 64 bytes of each 128-byte row, and a dimension that already fits is
                    // kept.
                    int cropW = Math.Min(bitmapW, ledW);
                    int cropH = Math.Min(bitmapH, ledH);
                    var cropped = new byte[cropW * cropH];
                    for (int y = 0; y < cropH; y++)
                        Array.Copy(bitmapData, y * bitmapW, cropped, y * cropW, cropW);
                    LedRenderer.RenderRgb332Fit(LedCanvas, cropW, cropH, cropped);
                }
                else
                {
                    // Images that fit are passed at their own size.
                    LedRenderer.RenderRgb332Fit(LedCanvas, bitmapW, bitmapH, bitmapData);
                }
                return;
            }
        }

        // Fallback: render text from display blocks
        if (!string.IsNullOrEmpty(entry.Text) && entry.Blocks.Length > 0)
        {
            // 첫 블록을 RGB332로 렌더해 표시
            var pixels = DalnoDex.Desktop.Services.BmpLedConverter.RenderToRgb332(entry.Blocks[0], ledW, ledH);
            // Only the first block is drawn, even when the entry has several.
            LedRenderer.RenderRgb332Fit(LedCanvas, ledW, ledH, pixels);
            return;
        }

        // Entries with no file, no text or no blocks give an empty canvas.
        LedRenderer.RenderFit(LedCanvas, ledW, ledH, "", 0);
    }

    // 페이지 슬롯 섹션을 보드 렌더러(SectionFrameRenderer)로 합성한다.
    // 폰트 그룹 렌더러가 없으면 null → LED 미리보기에 폰트 로드 실패 안내.
    private byte[]? RenderWithBoardRenderer(System.Collections.Immutable.ImmutableDictionary<byte, DibdProtocol.Model.DisplayMessageSpec> sections, int canvasWidth, int canvasHeight)
    {
        var r = App.Services.GetRequiredService<DalnoDex.Desktop.Services.Preview.FontGroupRenderersProvider>().Current;
        // Null here means the font group has not been loaded; UpdateLedPreview shows a message for
        // it.
        if (r == null) return null;
        return DalnoDex.Desktop.Services.Preview.SectionFrameRenderer.Render(sections, canvasWidth, canvasHeight, r, null);
    }

    // 팝업 편집창: 텍스트/이미지/GIF 에디터 열기
    private void OnTextEdit(object sender, RoutedEventArgs e)
    {
        // The editor and entry handlers below only forward to the view model when one is present.
        if (DataContext is MainViewModel vm)
            vm.OpenNewTextEditor();
    }

    private void OnImageEdit(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.OpenImageEditor();
    }

    private void OnGifEdit(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.OpenGifEditor();
    }

    private void OnModifyClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.ModifyEntry();
    }

    private void OnEditEntry(object sender, RoutedEventArgs e)
    {
        // The Edit button's DataContext must be the row's ScheduleEntryItem for the call to
        // happen.
        if (sender is Button btn && btn.DataContext is ScheduleEntryItem entry &&
            DataContext is MainViewModel vm)
            vm.EditEntry(entry);
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // CurrentColumn is null when the double-click did not land on a cell.
        if (sender is not DataGrid grid || grid.CurrentColumn == null) return;

        if (DataContext is not MainViewModel vm) return;

        // 열 1 = 파일 종류
        int colIndex = grid.Columns.IndexOf(grid.CurrentColumn);
        // Only the second column (index 1) opens the file type menu; other columns ignore
        // double-clicks.
        if (colIndex == 1)
            ShowFileTypeMenu(vm);
    }

    private void ShowFileTypeMenu(MainViewModel vm)
    {
        // 파일 종류 선택 메뉴: 이미지(0) / 동영상 GIF(3) / 페이지문구(2)
        var menu = new ContextMenu();

        // The items pass codes 0, 3 and 2 to SelectFileType.
        var itemImage = new MenuItem { Header = "이미지" };
        itemImage.Click += (_, _) => vm.SelectFileType(0);

        var itemMovie = new MenuItem { Header = "동영상 (GIF)" };
        itemMovie.Click += (_, _) => vm.SelectFileType(3);

        var itemPage = new MenuItem { Header = "페이지문구" };
        itemPage.Click += (_, _) => vm.SelectFileType(2);

        menu.Items.Add(itemImage);
        menu.Items.Add(itemMovie);
        menu.Items.Add(itemPage);

        // Opened without a placement target, so WPF places the menu at the mouse pointer.
        menu.IsOpen = true;
    }

    private void OnCommTypeChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent before later named controls exist,
        // hence the null guard.
        if (grpDbNet == null || cmbServerIP == null) return;
        // The dbNet group is enabled for every connection type except serial.
        grpDbNet.IsEnabled = rbSerial.IsChecked != true;
        SaveCommSettings();
    }

    private void OnCommSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressCommSave) return; // 초기 로드·콤보 재구성 중 스팸 저장 방지
        // Guards against change events that fire while the controls are still being created.
        if (cmbPort == null || cmbBaud == null || cmbServerIP == null) return;
        SaveCommSettings();
    }

    private void SaveCommSettings()
    {
        if (_suppressCommSave) return; // 초기 복원 중 로드된 값 보존
        if (DataContext is not MainViewModel vm) return;
        var settingSvc = typeof(MainViewModel).GetField("_settingService",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(vm)
            as DalnoDex.Desktop.Services.SettingService;
        if (settingSvc is null) return;

        // Serial is the default, and the other radios are tested in a fixed order.
        var connectType = DibdProtocol.Transport.TransportType.Serial;
        if (rbTcpClient.IsChecked == true) connectType = DibdProtocol.Transport.TransportType.Tcp;
        else if (rbTcpServer.IsChecked == true) connectType = DibdProtocol.Transport.TransportType.Server;
        else if (rbUdp.IsChecked == true) connectType = DibdProtocol.Transport.TransportType.Udp;
        else if (rbMqtt.IsChecked == true) connectType = DibdProtocol.Transport.TransportType.Mqtt;

        // 115200 is used when no ComboBoxItem is selected.
        var selectedBaud = 115200;
        if (cmbBaud.SelectedItem is ComboBoxItem bi)
            int.TryParse(bi.Content?.ToString(), out selectedBaud);

        // Takes the selected item, or typed text if nothing is selected. An empty name keeps the
        // stored OpenPortName.
        var portName = cmbPort.SelectedItem?.ToString() ?? cmbPort.Text;

        // The record is copied with `with`, so fields not listed keep their current values. The
        // UDP port is always stored as 5108.
        settingSvc.Update(s => s with
        {
            ConnectType = connectType,
            OpenPortName = string.IsNullOrEmpty(portName) ? s.OpenPortName : portName,
            SerialBaudRate = selectedBaud,
            IsRs485 = chkRs485.IsChecked == true,
            Rs485AddrNum = cmbRs485Addr.SelectedIndex >= 0 ? cmbRs485Addr.SelectedIndex : 0,
            TcpIp = txtClientIP.Address,
            TcpPort = int.TryParse(txtClientPort.Text, out var cp) ? cp : 5000,
            ServerTcpAddr = (cmbServerIP.SelectedItem?.ToString() ?? "0.0.0.0").Split(' ')[0],
            ServerTcpPort = int.TryParse(txtServerPort.Text, out var sp) ? sp : 5000,
            UdpIp = txtUdpIP.Address,
            UdpPort = 5108,
            // 콤보 항목 i = (i+1)×1000ms. 현재 값과 같은 구간이면 기존 값 유지.
            ResponseLatencyMs = cmbResponseTime.SelectedIndex >= 0 && cmbResponseTime.SelectedIndex != ResponseMsToComboIndex(s.ResponseLatencyMs)
                ? (cmbResponseTime.SelectedIndex + 1) * 1000
                : s.ResponseLatencyMs,
        });
    }

    /// <summary>
    /// Maps milliseconds to a combo slot: round up to whole seconds, then clamp to 1–6. 2500 ms
    /// gives index 2, 0 gives index 0, and 9000 gives index 5. SaveCommSettings keeps 2500 until
    /// the user picks another slot, which then stores a round value such as 4000.
    /// </summary>
    private static int ResponseMsToComboIndex(int ms) => Math.Clamp((ms + 999) / 1000, 1, 6) - 1;

    private void OnEchoTestClick(object sender, RoutedEventArgs e)
    {
        // Saves first so ConnectCommand uses the values on screen.
        SaveCommSettings();
        if (DataContext is MainViewModel vm) vm.ConnectCommand.Execute(null);
    }

    private void OnExit(object sender, RoutedEventArgs e)
    {
        // Close runs OnClosing, which saves settings and placement.
        Close();
    }

    // --- Internal methods ---

    private void OnNetAdapterLoaded(object sender, RoutedEventArgs e)
    {
        // While the combos are rebuilt, Clear and SelectedIndex changes must not overwrite the
        // saved "dbnetAdapter" and "dbnetBaud" values.
        _suppressDbNetPersist = true;
        try
        {
            _netSelections = DalnoDex.Desktop.Services.DbNetService.GetNetworkSelections();
            cmbNetAdapter.Items.Clear();
            foreach (var (_, display) in _netSelections)
                cmbNetAdapter.Items.Add(display);
            if (cmbNetAdapter.Items.Count > 0)
            {
                // The saved adapter is matched by exact display text; with no match, the first
                // entry is selected.
                var savedAdapter = (DataContext as MainViewModel)?.SettingServiceInstance.GetProperty("dbnetAdapter");
                var matched = false;
                if (!string.IsNullOrEmpty(savedAdapter))
                {
                    for (int i = 0; i < cmbNetAdapter.Items.Count; i++)
                    {
                        if (cmbNetAdapter.Items[i]?.ToString() == savedAdapter)
                        {
                            cmbNetAdapter.SelectedIndex = i;
                            matched = true;
                            break;
                        }
                    }
                }
                if (!matched)
                    cmbNetAdapter.SelectedIndex = 0;
            }
            // The saved dbNet baud is matched by item text; an unknown value leaves the combo as
            // it is.
            var savedBaud = (DataContext as MainViewModel)?.SettingServiceInstance.GetProperty("dbnetBaud");
            if (!string.IsNullOrEmpty(savedBaud))
            {
                for (int i = 0; i < cmbDbNetBaud.Items.Count; i++)
                {
                    if (cmbDbNetBaud.Items[i] is ComboBoxItem cbi && cbi.Content?.ToString() == savedBaud)
                    { cmbDbNetBaud.SelectedIndex = i; break; }
                }
            }
        }
        finally
        {
            _suppressDbNetPersist = false;
        }

        _suppressCommSave = true;
        try
        {
            // The serial list is refilled while comm saving is suppressed. SelectSavedComPort may
            // still write a corrected OpenPortName itself.
            cmbPort.Items.Clear();
            foreach (var p in DalnoDex.Desktop.Services.DbNetService.GetSerialPorts())
                cmbPort.Items.Add(p);
            SelectSavedComPort();
        }
        finally
        {
            _suppressCommSave = false;
        }

        // Subscriptions happen only once, even if Loaded fires again.
        if (_portMonitorInited) return;
        _portMonitorInited = true;
        var monitor = App.Services.GetRequiredService<DalnoDex.Desktop.Services.SerialPortMonitor>();
        monitor.PortsChanged += (_, _) =>
        {
            // Port change notifications are marshalled to the UI thread before both combos are
            // rebuilt.
            Dispatcher.Invoke(RefreshSerialAndDbNetCombos);
        };
        // Each dropdown refreshes the monitor as it opens, so its list is current when the user
        // looks.
        cmbPort.DropDownOpened += (_, _) =>
        {
            // 드롭다운 열 때 포트 목록 갱신
            monitor.Refresh(false);
        };
        cmbNetAdapter.DropDownOpened += (_, _) =>
        {
            monitor.Refresh(false);
        };
    }

    private bool _portMonitorInited;
    /// <summary>
    /// True while the code itself fills comm controls; SaveCommSettings and OnCommSettingChanged
    /// return early then.
    /// </summary>
    private bool _suppressCommSave;
    private bool _suppressDbNetPersist; // 드롭다운 로드·재구성 중 dbnet 설정 저장 방지
    private bool _warnedSavedPortIsIncomingBt; // 저장 포트=수신 전용 블루투스 경고(세션당 1회, 재구성마다 스팸 방지)

    /// <summary>포트 변경 시 통신탭 COM 포트와 dbNet 네트워크 선택 목록을 다시 채운다</summary>
    private void RefreshSerialAndDbNetCombos()
    {
        _suppressCommSave = true;
        try
        {
            cmbPort.Items.Clear();
            foreach (var p in DalnoDex.Desktop.Services.DbNetService.GetSerialPorts())
                cmbPort.Items.Add(p);
            SelectSavedComPort();
        }
        finally
        {
            _suppressCommSave = false;
        }

        _suppressDbNetPersist = true;
        try
        {
            // Keeps the adapter the user has selected, matched by display text, instead of the
            // saved setting OnNetAdapterLoaded uses.
            var selectedNetDisplay = cmbNetAdapter.SelectedItem?.ToString();
            _netSelections = DalnoDex.Desktop.Services.DbNetService.GetNetworkSelections();
            cmbNetAdapter.Items.Clear();
            foreach (var (_, display) in _netSelections)
                cmbNetAdapter.Items.Add(display);
            if (cmbNetAdapter.Items.Count > 0)
            {
                if (!string.IsNullOrEmpty(selectedNetDisplay))
                {
                    for (int i = 0; i < cmbNetAdapter.Items.Count; i++)
                    {
                        if (cmbNetAdapter.Items[i]?.ToString() == selectedNetDisplay)
                        {
                            cmbNetAdapter.SelectedIndex = i;
                            break;
                        }
                    }
                }
                // After Clear, SelectedIndex is −1 unless a match was found, so the first entry
                // becomes the fallback.
                if (cmbNetAdapter.SelectedIndex < 0)
                    cmbNetAdapter.SelectedIndex = 0;
            }
        }
        finally
        {
            _suppressDbNetPersist = false;
        }
    }

    /// <summary>저장된 OpenPortName을 콤보박스에서 선택(선택·보정 규칙은 PortSelectionResolver).</summary>
    private void SelectSavedComPort()
    {
        // The saved name, or an empty string when settings are unreachable.
        var saved = GetSettingServiceSafe()?.Current.OpenPortName ?? "";
        var items = cmbPort.Items.Cast<object>().Select(o => o?.ToString() ?? "").ToList();

        // The resolver returns the index to select and, when not null, a port name to write back
        // to settings.
        var (index, portToPersist) = DalnoDex.Desktop.Helpers.PortSelectionResolver.Resolve(saved, items);
        if (index >= 0)
            cmbPort.SelectedIndex = index;
        if (portToPersist != null)
            GetSettingServiceSafe()?.Update(s => s with { OpenPortName = portToPersist });

        // The warning check uses the name as saved, before any correction.
        WarnIfSavedPortIsIncomingBt(saved, items);
    }

    // 저장된 포트가 목록에 없고 그 이유가 수신 전용 블루투스 포트인 경우 1회 경고.
    private void WarnIfSavedPortIsIncomingBt(string saved, IReadOnlyList<string> visiblePorts)
    {
        // Warns at most once per session and skips an empty saved name.
        if (_warnedSavedPortIsIncomingBt || string.IsNullOrEmpty(saved)) return;
        if (visiblePorts.Any(p => string.Equals(p, saved, StringComparison.OrdinalIgnoreCase))) return; // 목록에 있으면 폴백 아님
        try
        {
            // The flag is set only when the saved port is found among incoming Bluetooth ports.
            // Errors are swallowed with the flag still false, so a later rebuild tries again.
            var incoming = App.Services.GetRequiredService<DalnoDex.Desktop.Services.BleBthPortResolver>().GetIncomingBtPorts();
            if (!incoming.Any(p => string.Equals(p, saved, StringComparison.OrdinalIgnoreCase))) return;
            _warnedSavedPortIsIncomingBt = true;
            if (DataContext is MainViewModel vm)
                vm.LogServiceInstance.Warn("저장된 포트 " + saved + "은(는) 블루투스 수신 전용이라 목록에서 제외했습니다. 포트를 다시 선택해 주세요.");
        }
        catch { }
    }

    private void OnNetAdapterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Baud controls appear only for "SERIAL:" selections.
        var isSerial = GetSelectedNetValue().StartsWith("SERIAL:");
        lblBaudRate.Visibility = isSerial ? Visibility.Visible : Visibility.Collapsed;
        cmbDbNetBaud.Visibility = isSerial ? Visibility.Visible : Visibility.Collapsed;
        // The adapter text is saved only outside rebuilds and when it is not empty.
        if (!_suppressDbNetPersist && cmbNetAdapter.SelectedItem?.ToString() is string selAdapter && selAdapter.Length > 0)
        {
            (DataContext as MainViewModel)?.SettingServiceInstance.SetProperty("dbnetAdapter", selAdapter);
        }
    }

    private void OnDbNetBaudChanged(object sender, SelectionChangedEventArgs e)
    {
        // The dbNet baud follows the same rule: saved only outside rebuilds and when not empty.
        if (!_suppressDbNetPersist && cmbDbNetBaud.SelectedItem is ComboBoxItem cbi && cbi.Content?.ToString() is string baud && baud.Length > 0)
        {
            (DataContext as MainViewModel)?.SettingServiceInstance.SetProperty("dbnetBaud", baud);
        }
    }

    private string GetSelectedNetValue()
    {
        var idx = cmbNetAdapter.SelectedIndex;
        if (idx >= 0 && idx < _netSelections.Count)
            return _netSelections[idx].value;
        return "UDP:0.0.0.0";
    }

    private bool IsSerialMode() => GetSelectedNetValue().StartsWith("SERIAL:");

    private string GetSerialPort()
    {
        var sel = GetSelectedNetValue();
        // "SERIAL:COM3" gives "COM3". Callers pass the result on only when IsSerialMode is true.
        return sel.Replace("SERIAL:", "");
    }

    private int GetSerialBaud()
    {
        // 115200 is used when the dbNet baud item is missing or not numeric.
        if (cmbDbNetBaud.SelectedItem is ComboBoxItem cbi && int.TryParse(cbi.Content?.ToString(), out var b))
            return b;
        return 115200;
    }

    private string GetDbNetBindIp()
    {
        var sel = GetSelectedNetValue();
        if (sel.StartsWith("UDP:"))
            return sel.Replace("UDP:", "");
        return "0.0.0.0";
    }

    private void Log(string msg)
    {
        // Messages go through the view model's log service into the log panel, and are dropped
        // when there is no view model.
        if (DataContext is MainViewModel vm)
            vm.LogServiceInstance.Info(msg);
    }

    private bool _dbNetSearching;

    private async void OnDbNetSearch(object sender, RoutedEventArgs e)
    {
        // The reentry guard plus the disabled button stop overlapping searches; finally resets
        // both.
        if (_dbNetSearching) return;
        _dbNetSearching = true;
        if (sender is Button btn) btn.IsEnabled = false;

        // The visible list and _dbNetDevices are cleared together to keep their indexes aligned.
        lstDbNetDevices.Items.Clear();
        _dbNetDevices.Clear();
        Log("dbNet: 검색 시작...");

        try
        {
            List<DalnoDex.Desktop.Services.DbNetDevice> devices;
            if (IsSerialMode())
            {
                var portName = GetSerialPort();
                var baud = GetSerialBaud();
                // A serial search returns the full list, and the devices are added after it
                // finishes.
                devices = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.SearchSerial(portName, baud, msg =>
                    Dispatcher.Invoke(() => Log(msg))));
                foreach (var d in devices)
                {
                    _dbNetDevices.Add(d);
                    lstDbNetDevices.Items.Add(d.Mac);
                }
            }
            else
            {
                var bindIp = GetDbNetBindIp();
                // In UDP mode, devices arrive through a callback during the search and are added
                // as they come, through Dispatcher.Invoke. The returned list is used only for the
                // count.
                devices = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.Search(bindIp, msg =>
                    Dispatcher.Invoke(() => Log(msg)), dev =>
                    Dispatcher.Invoke(() =>
                    {
                        _dbNetDevices.Add(dev);
                        lstDbNetDevices.Items.Add(dev.Mac);
                    })));
            }

            Log($"dbNet: {devices.Count}개 발견");
        }
        catch (Exception ex)
        {
            // Errors are logged with their message and reported by an error toast.
            Log($"[FAIL] dbNet 검색 오류: {ex.Message}");
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("dbNet 검색 실패 — 로그를 확인하세요", DalnoDex.Desktop.Services.ToastType.Error);
        }
        finally
        {
            _dbNetSearching = false;
            if (sender is Button b2) b2.IsEnabled = true;
        }
    }

    private void OnClientModeChanged(object sender, RoutedEventArgs e)
    {
        // Client fields are enabled only while the client box is checked.
        if (grpClientFields != null)
            grpClientFields.IsEnabled = chkDbNetClient.IsChecked == true;
    }

    private void OnWifiModeChanged(object sender, RoutedEventArgs e)
    {
        if (lblApPrefix == null) return;
        lblApPrefix.Text = rbAP.IsChecked == true ? "AP-" : "";
    }

    private void OnDbNetDeviceSelected(object sender, SelectionChangedEventArgs e)
    {
        // The index guard covers an empty list and a selection cleared by a new search.
        var idx = lstDbNetDevices.SelectedIndex;
        if (idx < 0 || idx >= _dbNetDevices.Count) return;
        var dev = _dbNetDevices[idx];
        _selectedMac = dev.Mac;
        txtDbNetName.Text = dev.Name;
        txtDbNetIP.Address = dev.Ip;
        txtDbNetSubnet.Address = dev.Subnet;
        txtDbNetGateway.Address = dev.Gateway;
        txtDbNetPort.Text = dev.Port.ToString();
        // DhcpMode 0 means static and any other value DHCP. ServerMode 0 checks the client box.
        rbDbNetStatic.IsChecked = dev.DhcpMode == 0;
        rbDbNetDhcp.IsChecked = dev.DhcpMode != 0;
        ApplyDhcpModeToFields(dev.DhcpMode != 0);
        chkDbNetClient.IsChecked = dev.ServerMode == 0;
        grpClientFields.IsEnabled = dev.ServerMode == 0;
        txtDbNetServerIP.Address = dev.ServerIp;
        txtDbNetServerPort.Text = dev.ServerPort.ToString();
        txtDbNetKeepAlive.Text = dev.KeepAlive.ToString();

        // WiFi controls are enabled when the SSID or the password is non-empty. For a device
        // without WiFi, the previous text stays in the boxes.
        var hasWifi = !string.IsNullOrEmpty(dev.WifiPw) || !string.IsNullOrEmpty(dev.WifiSsid);
        rbSTA.IsEnabled = hasWifi;
        rbAP.IsEnabled = hasWifi;
        txtDb300SSID.IsEnabled = hasWifi;
        txtDb300PW.IsEnabled = hasWifi;
        if (hasWifi)
        {
            // ApMode 1 selects AP and shows the "AP-" label prefix.
            bool isAp = dev.ApMode == 1;
            rbSTA.IsChecked = !isAp;
            rbAP.IsChecked = isAp;
            lblApPrefix.Text = isAp ? "AP-" : "";
            txtDb300SSID.Text = dev.WifiSsid;
            txtDb300PW.Text = dev.WifiPw;
        }
        Log($"dbNet: {dev.Mac} — {dev.Name} ({dev.Ip}:{dev.Port}) Mode={(dev.ServerMode == 0 ? "Client" : "Server")} WiFi={(hasWifi ? "Y" : "N")}");
    }

    private void OnDbNetAdd(object sender, RoutedEventArgs e)
    {
        if (lstDbNetDevices.SelectedIndex < 0)
        {
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("기기를 선택하세요.", DalnoDex.Desktop.Services.ToastType.Info);
            return;
        }
        // The connection fields are filled from the dbNet edit boxes, so edits made there since
        // selecting the device are what get applied.
        var dev = _dbNetDevices[lstDbNetDevices.SelectedIndex];

        // Client TCP ← 이 기기의 IP+Port (PC가 이 기기에 TCP 접속)
        txtClientIP.Address = txtDbNetIP.Address;
        txtClientPort.Text = txtDbNetPort.Text;

        // UDP ← 이 기기의 IP (PC가 이 기기로 UDP 전송)
        txtUdpIP.Address = txtDbNetIP.Address;

        // Server ← 이 기기의 Server IP+Port (기기가 설정한 Server 주소에 연결)
        var srvIp = txtDbNetServerIP.Address;
        var srvFound = false;
        for (int i = 0; i < cmbServerIP.Items.Count; i++)
        {
            var item = cmbServerIP.Items[i]?.ToString() ?? "";
            if (item == srvIp || item.StartsWith(srvIp + " "))
            {
                cmbServerIP.SelectedIndex = i;
                srvFound = true;
                break;
            }
        }
        if (!srvFound)
        {
            // Server IP 일치 항목 없으면 0.0.0.0 (All) 선택
            for (int i = 0; i < cmbServerIP.Items.Count; i++)
            {
                if (cmbServerIP.Items[i]?.ToString()?.StartsWith("0.0.0.0") == true)
                {
                    cmbServerIP.SelectedIndex = i;
                    break;
                }
            }
        }
        txtServerPort.Text = txtDbNetServerPort.Text;

        // 기기가 Client 모드면 PC는 Server로 대기, 아니면 PC가 Client로 접속
        if (chkDbNetClient.IsChecked == true)
            rbTcpServer.IsChecked = true;
        else
            rbTcpClient.IsChecked = true;

        Log($"dbNet: Client {txtDbNetIP.Address}:{txtDbNetPort.Text}, UDP {txtDbNetIP.Address}, Server {srvIp}:{txtDbNetServerPort.Text} → 모든 필드 적용");
        // Saves the applied fields, then connects with them at once.
        SaveCommSettings();
        if (DataContext is MainViewModel vm)
            vm.ConnectCommand.Execute(null);
    }

    private void OnDbNetIpModeChanged(object? sender, RoutedEventArgs? e)
    {
        // Guards calls made while the form is still being built.
        if (txtDbNetIP is null) return;
        var isDhcp = rbDbNetDhcp?.IsChecked == true;
        ApplyDhcpModeToFields(isDhcp);
    }

    private void ApplyDhcpModeToFields(bool isDhcp)
    {
        if (txtDbNetIP is null) return;
        // DHCP면 IP·Subnet·Gateway·Port 입력 비활성
        txtDbNetIP.IsEnabled = !isDhcp;
        txtDbNetSubnet.IsEnabled = !isDhcp;
        txtDbNetGateway.IsEnabled = !isDhcp;
        txtDbNetPort.IsEnabled = !isDhcp;
    }

    private async void OnDbNetSet(object sender, RoutedEventArgs e)
    {
        if (lstDbNetDevices.SelectedIndex < 0)
        {
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("기기를 선택하세요.", DalnoDex.Desktop.Services.ToastType.Info);
            return;
        }
        // Removes every "AP-" from the SSID text, so "AP-Shop" becomes "Shop".
        var wifiSsid = txtDb300SSID.Text.Replace("AP-", "");

        // A non-numeric port falls back to 5000, and server port and keep-alive to 0. DhcpMode is
        // 1 whenever Static is not checked.
        var dev = new DalnoDex.Desktop.Services.DbNetDevice
        {
            Mac = _selectedMac,
            Name = txtDbNetName.Text,
            Ip = txtDbNetIP.Address,
            Subnet = txtDbNetSubnet.Address,
            Gateway = txtDbNetGateway.Address,
            Port = int.TryParse(txtDbNetPort.Text, out var port) ? port : 5000,
            DhcpMode = rbDbNetStatic.IsChecked != true ? 1 : 0,
            ServerIp = txtDbNetServerIP.Address,
            ServerPort = int.TryParse(txtDbNetServerPort.Text, out var sp) ? sp : 0,
            ServerMode = chkDbNetClient.IsChecked != true ? 1 : 0,
            KeepAlive = int.TryParse(txtDbNetKeepAlive.Text, out var ka) ? ka : 0,
            WifiSsid = wifiSsid,
            WifiPw = txtDb300PW.Text,
            ApMode = rbAP.IsChecked == true ? 1 : 0
        };

        // 네트워크 필드 전송 전 IP 형식 검증
        foreach (var (value, label, ctrl) in new[]
        {
            (dev.Ip,       "IP Address", (System.Windows.Controls.Control)txtDbNetIP),
            (dev.Subnet,   "Subnet",     txtDbNetSubnet),
            (dev.Gateway,  "Gateway",    txtDbNetGateway),
            (dev.ServerIp, "Server IP",  txtDbNetServerIP),
        })
        {
            // Stops at the first invalid address and focuses its field. All four are checked even
            // in DHCP mode, so disabled fields must still hold full addresses.
            if (!IsValidIpv4(value))
            {
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast($"{label}이(가) 완전한 IP 형식이 아닙니다. (현재: '{value}')", DalnoDex.Desktop.Services.ToastType.Warning);
                ctrl.Focus();
                return;
            }
        }

        // Transport choices are read on the UI thread before Task.Run, so the background call gets
        // plain values.
        var useSerial = IsSerialMode();
        var portName = GetSerialPort();
        var baud = GetSerialBaud();
        var bindIp = GetDbNetBindIp();

        // 적용 결과는 전송 후 토스트로 안내하고, DHCP면 전원 재인가 안내를 표시한다.

        bool ok;
        if (useSerial)
        {
            ok = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.SendSettSerial(dev, portName, baud, msg =>
                Dispatcher.Invoke(() => Log(msg))));
        }
        else
        {
            ok = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.SendSett(dev, bindIp, msg =>
                Dispatcher.Invoke(() => Log(msg))));
        }

        Log(ok ? "dbNet: SETT 전송 완료" : "[FAIL] dbNet: SETT 전송 실패");
        if (ok)
        {
            // DHCP success gets an info toast about power-cycling the controller; static success
            // gets a plain success toast.
            if (dev.DhcpMode == 1)
            {
                Log("DHCP 모드 적용 — 컨트롤러 전원을 다시 켜야 새 IP가 할당됩니다.");
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                    "DHCP 적용 완료. 컨트롤러 전원 재인가 후 새 IP를 받습니다.",
                    DalnoDex.Desktop.Services.ToastType.Info);
            }
            else
            {
                DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                    "설정 전송 완료",
                    DalnoDex.Desktop.Services.ToastType.Success);
            }
        }
        else
        {
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                "설정 전송 실패 — 로그를 확인하세요",
                DalnoDex.Desktop.Services.ToastType.Error);
        }
    }

    // "Reset" 버튼: 파괴적 작업이므로 전송 전 확인 1회
    private async void OnDbNetReset(object sender, RoutedEventArgs e)
    {
        // Unlike Set, a missing selection returns without a toast.
        if (lstDbNetDevices.SelectedIndex < 0) return;
        if (!await DalnoDex.Desktop.Services.DialogService.Instance.ShowConfirmAsync(
                "dbNet", "리셋하시겠습니까?", "확인", "취소", isDestructive: true))
            return;

        // Target and transport values are read after the confirmation and before the background
        // send.
        var mac = _selectedMac;
        var useSerial = IsSerialMode();
        var portName = GetSerialPort();
        var baud = GetSerialBaud();
        var bindIp = GetDbNetBindIp();

        bool ok;
        if (useSerial)
        {
            ok = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.SendResetSerial(mac, portName, baud, msg =>
                Dispatcher.Invoke(() => Log(msg))));
        }
        else
        {
            ok = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.SendReset(mac, bindIp, msg =>
                Dispatcher.Invoke(() => Log(msg))));
        }

        Log(ok ? "dbNet: RESET 전송 완료" : "[FAIL] dbNet: RESET 전송 실패");
        DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
            ok ? "리셋 명령 전송 완료" : "리셋 명령 전송 실패 — 로그를 확인하세요",
            ok ? DalnoDex.Desktop.Services.ToastType.Success : DalnoDex.Desktop.Services.ToastType.Error);
    }

    /// <summary>dbNet IP 설정 저장/로드 — 설정탭 현재값을 IP 프리셋으로 영속</summary>
    private void OnDbNetSaveIpPreset(object? sender, RoutedEventArgs? e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Presets can only be saved in static mode.
        if (rbDbNetDhcp.IsChecked == true)
        {
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                "Static 모드에서 IP를 입력한 뒤 저장하세요.",
                DalnoDex.Desktop.Services.ToastType.Info);
            return;
        }

        var ip = txtDbNetIP.Address.Trim();
        var subnet = txtDbNetSubnet.Address.Trim();
        var gateway = txtDbNetGateway.Address.Trim();
        var portText = txtDbNetPort.Text.Trim();

        // Each check focuses the failing field; the port must be 1–65535.
        if (!IsValidIpv4(ip)) { DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("IP 형식이 올바르지 않습니다.", DalnoDex.Desktop.Services.ToastType.Warning); txtDbNetIP.Focus(); return; }
        if (!IsValidIpv4(subnet)) { DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("Subnet 형식이 올바르지 않습니다.", DalnoDex.Desktop.Services.ToastType.Warning); txtDbNetSubnet.Focus(); return; }
        if (!IsValidIpv4(gateway)) { DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("Gateway 형식이 올바르지 않습니다.", DalnoDex.Desktop.Services.ToastType.Warning); txtDbNetGateway.Focus(); return; }
        if (!int.TryParse(portText, out var port) || port < 1 || port > 65535)
        { DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("Port는 1~65535 숫자여야 합니다.", DalnoDex.Desktop.Services.ToastType.Warning); txtDbNetPort.Focus(); return; }

        var settingSvc = typeof(MainViewModel).GetField("_settingService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(vm)
            as DalnoDex.Desktop.Services.SettingService;
        // Only the four preset fields of the settings record change.
        settingSvc?.Update(s => s with { IpPresetIp = ip, IpPresetSubnet = subnet, IpPresetGateway = gateway, IpPresetPort = port });
        DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("현재 IP 설정을 저장했습니다.", DalnoDex.Desktop.Services.ToastType.Success);
    }

    private void OnDbNetLoadIpPreset(object? sender, RoutedEventArgs? e)
    {
        if (DataContext is not MainViewModel vm) return;
        var settingSvc = typeof(MainViewModel).GetField("_settingService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(vm)
            as DalnoDex.Desktop.Services.SettingService;
        var saved = settingSvc?.Current;
        // No preset is assumed when the IP is blank or the port is 0 or less.
        if (saved is null || string.IsNullOrWhiteSpace(saved.IpPresetIp) || saved.IpPresetPort <= 0)
        {
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
                "저장된 IP가 없습니다. 먼저 'IP 저장'을 사용하세요.",
                DalnoDex.Desktop.Services.ToastType.Info);
            return;
        }

        // Switches to static and enables the fields before filling them. Nothing is sent until Set
        // is pressed.
        rbDbNetStatic.IsChecked = true;
        rbDbNetDhcp.IsChecked = false;
        ApplyDhcpModeToFields(false);
        txtDbNetIP.Address = saved.IpPresetIp;
        txtDbNetSubnet.Address = saved.IpPresetSubnet;
        txtDbNetGateway.Address = saved.IpPresetGateway;
        txtDbNetPort.Text = saved.IpPresetPort.ToString();
        DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
            "저장한 IP로 채웠습니다 — 'Set'을 눌러 컨트롤러에 적용하세요.",
            DalnoDex.Desktop.Services.ToastType.Success);
    }

    private static bool IsValidIpv4(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return false;
        var parts = ip.Split('.');
        if (parts.Length != 4) return false;
        foreach (var p in parts)
        {
            if (!int.TryParse(p, out var v) || v < 0 || v > 255) return false;
        }
        return true;
    }

    private async void OnDb300Read(object sender, RoutedEventArgs e)
    {
        if (lstDbNetDevices.SelectedIndex < 0)
        {
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("기기를 선택하세요.", DalnoDex.Desktop.Services.ToastType.Info);
            return;
        }

        var mac = _selectedMac;
        var useSerial = IsSerialMode();
        var portName = GetSerialPort();
        var baud = GetSerialBaud();
        var bindIp = GetDbNetBindIp();

        DalnoDex.Desktop.Services.Db300Info? info;
        if (useSerial)
        {
            info = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.SendInfoReadSerial(mac, portName, baud, msg =>
                Dispatcher.Invoke(() => Log(msg))));
        }
        else
        {
            info = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.SendInfoReadAndReceive(mac, bindIp, msg =>
                Dispatcher.Invoke(() => Log(msg))));
        }

        if (info != null)
        {
            txtDb300Version.Text = info.VersionString;
            // DebugState and ConnectPort are used directly as combo indexes; the baud index is
            // applied only when in range.
            cmbDb300Debug.SelectedIndex = info.DebugState;
            cmbDb300Port.SelectedIndex = info.ConnectPort;
            if (info.BaudRateIdx >= 0 && info.BaudRateIdx < cmbDb300Baud.Items.Count)
                cmbDb300Baud.SelectedIndex = info.BaudRateIdx;
            var hasWifi = info.HasWifi;
            rbSTA.IsEnabled = hasWifi;
            rbAP.IsEnabled = hasWifi;
            txtDb300SSID.IsEnabled = hasWifi;
            txtDb300PW.IsEnabled = hasWifi;
            // Clears the SSID and password when the device reports no WiFi.
            if (!hasWifi)
            {
                txtDb300SSID.Text = "";
                txtDb300PW.Text = "";
            }
            Log($"DB300 Read: {info.VersionString} (E={info.HasEthernet} W={info.HasWifi} B={info.HasBluetooth})");
        }
        else
        {
            Log("[FAIL] DB300 Read: 응답 없음");
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("DB300 정보 읽기 실패 — 응답 없음", DalnoDex.Desktop.Services.ToastType.Error);
        }
    }

    private async void OnDb300Write(object sender, RoutedEventArgs e)
    {
        if (lstDbNetDevices.SelectedIndex < 0)
        {
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("기기를 선택하세요.", DalnoDex.Desktop.Services.ToastType.Info);
            return;
        }

        // Combo indexes are read on the UI thread and sent as indexes, not as values.
        var debugIdx = cmbDb300Debug.SelectedIndex;
        var portIdx = cmbDb300Port.SelectedIndex;
        var baudIdx = cmbDb300Baud.SelectedIndex;
        var mac = _selectedMac;
        var useSerial = IsSerialMode();
        var portName = GetSerialPort();
        var baud = GetSerialBaud();
        var bindIp = GetDbNetBindIp();

        // DB300 INFO WRITE 고정 파라미터
        const string id = "!";
        const string group = "]";
        const string address = "10";
        const string myRole = "03";
        const int max = 10;

        // The same fixed parameters go to both the serial and the network write.
        bool ok;
        if (useSerial)
        {
            ok = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.SendInfoWriteSerial(mac, debugIdx, portIdx, baudIdx,
            id, group, address, myRole, max, portName, baud, msg =>
                Dispatcher.Invoke(() => Log(msg))));
        }
        else
        {
            ok = await Task.Run(() => DalnoDex.Desktop.Services.DbNetService.SendInfoWrite(mac, debugIdx, portIdx, baudIdx,
            id, group, address, myRole, max, bindIp, msg =>
                Dispatcher.Invoke(() => Log(msg))));
        }

        // Success only shows a toast; failure is also logged.
        if (ok)
        {
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("설정 전송 완료", DalnoDex.Desktop.Services.ToastType.Success);
        }
        else
        {
            Log("[FAIL] DB300 Write: 설정 전송 실패");
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("설정 전송 실패 — 로그를 확인하세요", DalnoDex.Desktop.Services.ToastType.Error);
        }
    }

    private void LoadServerIpList()
    {
        cmbServerIP.Items.Clear();
        try
        {
            // Resolves this machine's own host name to list its IPv4 addresses. A lookup failure
            // leaves only the "All" entry.
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var addr in host.AddressList)
            {
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    cmbServerIP.Items.Add(addr.ToString());
            }
        }
        catch { }
        cmbServerIP.Items.Add("0.0.0.0 (All)");
        if (cmbServerIP.Items.Count > 0)
            cmbServerIP.SelectedIndex = 0;
    }

    private void LoadRs485AddrList()
    {
        cmbRs485Addr.Items.Clear();
        // Addresses 0–31, where each item's index equals its address, so SelectedIndex is saved as
        // Rs485AddrNum.
        for (int i = 0; i <= 31; i++)  // 주소 0~31
        {
            cmbRs485Addr.Items.Add(i.ToString());
        }
        cmbRs485Addr.SelectedIndex = 0;
    }

    private void OnRs485Changed(object sender, RoutedEventArgs e)
    {
        // Both the RS485 checkbox and the address combo save at once.
        SaveCommSettings();
    }

    private void RestoreCommSettings()
    {
        if (DataContext is not MainViewModel vm) return;
        var settingSvc = typeof(MainViewModel).GetField("_settingService",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(vm)
            as DalnoDex.Desktop.Services.SettingService;
        if (settingSvc is null) return;
        // Controls are set from the current settings snapshot; OnLoaded suppresses saving while
        // this runs.
        var s = settingSvc.Current;

        // radio
        switch (s.ConnectType)
        {
            // Any connection type not listed, including Serial, checks the serial radio.
            case DibdProtocol.Transport.TransportType.Tcp: rbTcpClient.IsChecked = true; break;
            case DibdProtocol.Transport.TransportType.Server: rbTcpServer.IsChecked = true; break;
            case DibdProtocol.Transport.TransportType.Udp: rbUdp.IsChecked = true; break;
            case DibdProtocol.Transport.TransportType.Mqtt: rbMqtt.IsChecked = true; break;
            default: rbSerial.IsChecked = true; break;
        }

        // COM port — 목록에 '저장한 그대로 있는' 경우에만 선택(부분일치 오선택 금지)
        for (int i = 0; i < cmbPort.Items.Count; i++)
        {
            // Selects a port only on an exact name match, so a saved "COM1" never picks "COM10".
            if (cmbPort.Items[i]?.ToString() == s.OpenPortName)
            {
                cmbPort.SelectedIndex = i;
                break;
            }
        }
        // When the saved port is not listed, its name is still put in the combo text.
        if (cmbPort.SelectedIndex < 0)
            cmbPort.Text = s.OpenPortName;

        // baud
        var baudStr = s.SerialBaudRate.ToString();
        // A stored baud not in the list leaves the current selection.
        for (int i = 0; i < cmbBaud.Items.Count; i++)
        {
            if (cmbBaud.Items[i] is ComboBoxItem cbi && cbi.Content?.ToString() == baudStr)
            {
                cmbBaud.SelectedIndex = i;
                break;
            }
        }

        // fields
        txtClientIP.Address = s.TcpIp;
        txtClientPort.Text = s.TcpPort.ToString();
        txtServerPort.Text = s.ServerTcpPort.ToString();
        txtUdpIP.Address = s.UdpIp;
        // The stored milliseconds are shown as their combo slot by ResponseMsToComboIndex.
        cmbResponseTime.SelectedIndex = ResponseMsToComboIndex(s.ResponseLatencyMs);

        // server IP
        for (int i = 0; i < cmbServerIP.Items.Count; i++)
        {
            var item = cmbServerIP.Items[i]?.ToString() ?? "";
            if (item == s.ServerTcpAddr || item.StartsWith(s.ServerTcpAddr + " "))
            {
                cmbServerIP.SelectedIndex = i;
                break;
            }
        }

        // RS485
        chkRs485.IsChecked = s.IsRs485;
        // Applied only within the list range 0–31.
        if (s.Rs485AddrNum >= 0 && s.Rs485AddrNum < cmbRs485Addr.Items.Count)
            cmbRs485Addr.SelectedIndex = s.Rs485AddrNum;

        // Matches the OnCommTypeChanged rule for the restored type.
        if (grpDbNet != null)
            grpDbNet.IsEnabled = s.ConnectType != DibdProtocol.Transport.TransportType.Serial;
    }

    private async void OnFindSpeed(object sender, RoutedEventArgs e)
    {
        // Uses the combo text, so a typed port name works as well as a listed one.
        var portName = cmbPort.Text;
        if (string.IsNullOrEmpty(portName))
        {
            DalnoDex.Desktop.Services.DialogService.Instance.ShowToast("포트를 선택하세요.", DalnoDex.Desktop.Services.ToastType.Info);
            return;
        }

        var btn = (Button)sender;
        btn.IsEnabled = false;
        btn.Content = "찾는 중...";
        Log("속도 찾기 시작: " + portName);

        // Rates are tried from slowest to fastest, and the first one that gets a complete reply
        // wins.
        int[] baudRates = { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };
        var isRs485 = chkRs485.IsChecked == true;
        var rs485Addr = cmbRs485Addr.SelectedIndex >= 0 ? cmbRs485Addr.SelectedIndex : 0;

        var found = await Task.Run(() =>
        {
            // The probe packet is built once, addressed to the RS485 address or to 0.
            var testMsg = System.Text.Encoding.ASCII.GetBytes("0123456789");
            var pkt = DibdProtocol.Protocol.PacketBuilder.BuildHex(
                isRs485 ? (byte)rs485Addr : (byte)0,
                DibdProtocol.Protocol.HexCommand.ServerInfo,
                testMsg);

            foreach (var baud in baudRates)
            {
                Dispatcher.Invoke(() => Log($"  시도: {baud}bps..."));
                try
                {
                    // Each rate opens the port fresh at 8N1 with DTR and RTS on; `using` closes
                    // and disposes it even when an exception skips to the next rate.
                    using var port = new SerialPort
                    {
                        PortName = portName,
                        BaudRate = baud,
                        DataBits = 8,
                        Parity = Parity.None,
                        StopBits = StopBits.One,
                        ReadTimeout = 500,
                        WriteTimeout = 500,
                        DtrEnable = true,
                        RtsEnable = true
                    };
                    port.Open();
                    // Stale bytes are discarded before sending, so leftover data is not read as
                    // the reply.
                    port.DiscardInBuffer();
                    port.Write(pkt, 0, pkt.Length);
                    port.BaseStream.Flush();

                    var buf = new byte[4096];
                    var totalRead = 0;
                    // Each rate listens for 500 ms, so eight silent rates take about 4 s plus open
                    // time.
                    var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(500);
                    while (DateTime.UtcNow < deadline)
                    {
                        if (port.BytesToRead > 0)
                        {
                            // Never reads past the remaining room in the 4096-byte buffer.
                            totalRead += port.Read(buf, totalRead, Math.Min(port.BytesToRead, buf.Length - totalRead));
                            // DLE 프레이밍으로 완성 여부 판정
                            if (DibdProtocol.Codec.DleFramer.IsFrameComplete(buf.AsSpan(0, totalRead), totalRead))
                            {
                                port.Close();
                                return baud;
                            }
                            continue;
                        }
                        // Polls every 10 ms while nothing is waiting.
                        Thread.Sleep(10);
                    }
                    port.Close();
                }
                catch { }
            }
            // 0 means no rate got a complete frame.
            return 0;
        });

        // On success, the rate is selected in the combo by text and saved.
        if (found > 0)
        {
            Log($"속도 찾기 성공: {found}bps");
            var foundStr = found.ToString();
            for (int i = 0; i < cmbBaud.Items.Count; i++)
            {
                if (cmbBaud.Items[i] is ComboBoxItem cbi && cbi.Content?.ToString() == foundStr)
                {
                    cmbBaud.SelectedIndex = i;
                    break;
                }
            }
            SaveCommSettings();
        }
        else
        {
            Log("속도 찾기 실패: 응답 없음");
            await DalnoDex.Desktop.Services.DialogService.Instance.ShowAlertAsync("속도 찾기", "속도를 찾을 수 없습니다.", DalnoDex.Desktop.Services.AlertType.Warning);
        }

        // The button label and state are restored only after the alert closes.
        btn.Content = "속도 찾기";
        btn.IsEnabled = true;
    }

    private void OnDeviceManager(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the .msc console. Launch failures are ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("devmgmt.msc") { UseShellExecute = true });
        }
        catch { }
    }

    private void OnRowsUp(object sender, RoutedEventArgs e)
    {
        // Rows and columns go up to 99 at most and down to 1 at least.
        if (SettingsVm is { } vm)
            vm.DisplayRows = Math.Min(vm.DisplayRows + 1, 99);
    }

    private void OnRowsDown(object sender, RoutedEventArgs e)
    {
        if (SettingsVm is { } vm && vm.DisplayRows > 1)
            vm.DisplayRows--;
    }

    private void OnColsUp(object sender, RoutedEventArgs e)
    {
        if (SettingsVm is { } vm)
            vm.DisplayColumns = Math.Min(vm.DisplayColumns + 1, 99);
    }

    private void OnColsDown(object sender, RoutedEventArgs e)
    {
        if (SettingsVm is { } vm && vm.DisplayColumns > 1)
            vm.DisplayColumns--;
    }

    private void OnBrightnessAdvanced(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The null-forgiving reflection reads throw here when a field is missing, instead of
        // skipping the window.
        var msgService = (DalnoDex.Desktop.Services.MessageService)typeof(MainViewModel)
            .GetField("_messageService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(vm)!;
        var settingService = (DalnoDex.Desktop.Services.SettingService)typeof(MainViewModel)
            .GetField("_settingService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(vm)!;
        var logService = (DalnoDex.Desktop.Services.LogService)typeof(MainViewModel)
            .GetField("_logService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(vm)!;
        var win = new DalnoDex.Desktop.Views.BrightnessAdvancedWindow(msgService, settingService, logService) { Owner = this };
        win.ShowDialog();
    }

    private void OnMqttSetting(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var settingSvc = typeof(MainViewModel).GetField("_settingService",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(vm)
            as DalnoDex.Desktop.Services.SettingService;
        var logSvc = typeof(MainViewModel).GetField("_logService",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(vm)
            as DalnoDex.Desktop.Services.LogService;
        var win = new DalnoDex.Desktop.Views.MqttSettingWindow(settingSvc!, logSvc!) { Owner = this };
        win.ShowDialog();
    }

    // 블루투스 설정 창 — 연결된 포트가 있으면 통신탭 시리얼 포트에 적용
    private void OnBleSetting(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var settingSvc = typeof(MainViewModel).GetField("_settingService",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(vm)
            as DalnoDex.Desktop.Services.SettingService;
        var logSvc = typeof(MainViewModel).GetField("_logService",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(vm)
            as DalnoDex.Desktop.Services.LogService;
        var bleClient = App.Services.GetRequiredService<DalnoDex.Desktop.Services.BleSerialClient>();
        var bleResolver = App.Services.GetRequiredService<DalnoDex.Desktop.Services.BleBthPortResolver>();
        var serialMonitor = App.Services.GetRequiredService<DalnoDex.Desktop.Services.SerialPortMonitor>();
        var win = new DalnoDex.Desktop.Views.BleSettingWindow(settingSvc!, logSvc!, bleClient, bleResolver, serialMonitor) { Owner = this };
        // The window is modal, so ConnectedBlePort is read only after it closes.
        win.ShowDialog();
        if (!string.IsNullOrEmpty(win.ConnectedBlePort))
            ApplyBleConnectedPort(win.ConnectedBlePort, settingSvc!);
    }

    private void ApplyBleConnectedPort(string portName, DalnoDex.Desktop.Services.SettingService settingSvc)
    {
        // The port is saved even if it is not in the combo. When it is listed, it is selected
        // case-insensitively.
        settingSvc.Update(s => s with { OpenPortName = portName });
        for (int i = 0; i < cmbPort.Items.Count; i++)
        {
            if (string.Equals(cmbPort.Items[i]?.ToString(), portName, StringComparison.OrdinalIgnoreCase))
            {
                cmbPort.SelectedIndex = i;
                break;
            }
        }
        DalnoDex.Desktop.Services.DialogService.Instance.ShowToast(
            "통신탭 시리얼 포트: " + portName + " 적용",
            DalnoDex.Desktop.Services.ToastType.Success);
    }

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only F12 starts the capture run; the key is marked handled so child controls do not see
        // it.
        if (e.Key != Key.F12)
            return;

        e.Handled = true;

        // Captures go four folders above the base directory, into testfiles\captures\popup. The
        // folder is created before the initialization check.
        var dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "testfiles", "captures", "popup"));
        Directory.CreateDirectory(dir);

        var ds = DalnoDex.Desktop.Services.DialogService.Instance;
        // Nothing is shown or captured until DialogService is initialized.
        if (!ds.IsInitialized)
        {
            return;
        }

        // ─ T시리즈: Toast (4종) ────────────────────────────
        ds.ShowToast("설정 전송 완료", DalnoDex.Desktop.Services.ToastType.Success);
        // 600 ms lets each toast appear before capture; the longer wait that follows lets it go
        // before the next one.
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "T_success.png"));
        await Task.Delay(3200);

        ds.ShowToast("기기를 선택하세요.", DalnoDex.Desktop.Services.ToastType.Info);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "T_info.png"));
        await Task.Delay(3200);

        ds.ShowToast("0~99 범위의 정수를 입력하세요.", DalnoDex.Desktop.Services.ToastType.Warning);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "T_warning.png"));
        await Task.Delay(4200);

        ds.ShowToast("시리얼 포트를 열 수 없습니다.", DalnoDex.Desktop.Services.ToastType.Error);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "T_error.png"));
        await Task.Delay(3200);

        // ─ A시리즈: Alert (8종) ────────────────────────────
        // 테마/타입별 AlertCard 시각 기준.
        _ = ds.ShowAlertAsync("전송 실패", "시리얼 포트가 응답하지 않습니다.\n연결 상태를 확인하세요.", DalnoDex.Desktop.Services.AlertType.Error);
        // The alert tasks are not awaited. Each is captured, closed with DismissCurrentDialog, and
        // followed by a 400 ms pause before the next one.
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "A1_전송실패.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowAlertAsync("속도 찾기", "속도를 찾을 수 없습니다.", DalnoDex.Desktop.Services.AlertType.Warning);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "A2_속도찾기.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowAlertAsync("전송 오류", "응답 시간 초과 (3000ms)", DalnoDex.Desktop.Services.AlertType.Error);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "A3_전송오류.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowAlertAsync("펌웨어 업로드 실패", "블록 15 전송 실패", DalnoDex.Desktop.Services.AlertType.Error);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "A4_펌웨어업로드실패.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowAlertAsync("모듈검색 결과", "DIBD500S v3.5.0\nDIBD300 v2.1.0", DalnoDex.Desktop.Services.AlertType.Info);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "A6_모듈검색결과.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowAlertAsync("이미지 로드 실패", "지원하지 않는 이미지 형식입니다.", DalnoDex.Desktop.Services.AlertType.Error);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "A7_이미지로드실패.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowAlertAsync("내보내기 실패", "파일 접근 권한이 없습니다.", DalnoDex.Desktop.Services.AlertType.Error);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "A8_내보내기실패.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowAlertAsync("저장 실패", "디스크 공간이 부족합니다.", DalnoDex.Desktop.Services.AlertType.Error);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "A9_저장실패.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        // ─ C시리즈: Confirm (4종) ─────────────────────────
        _ = ds.ShowConfirmAsync("dbNet", "리셋하시겠습니까?", "확인", "취소", isDestructive: true);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "C1_dbNet리셋.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowConfirmAsync("기기 리셋", "선택한 기기를 리셋하시겠습니까?", "확인", "취소", isDestructive: true);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "C2_기기리셋.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowConfirmAsync("초기화", "모든 페이지메시지를 초기화하시겠습니까?", "초기화", "취소", isDestructive: true);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "C3_초기화.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        _ = ds.ShowConfirmAsync("펌웨어 업로드", "펌웨어 업로드를 시작하시겠습니까?\n전송 중 전원을 끄지 마세요.", "확인", "취소");
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "C4_펌웨어업로드.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        // ─ S시리즈: SaveConfirm ───────────────────────────
        _ = ds.ShowSaveConfirmAsync("변경사항 저장", "변경사항을 저장하시겠습니까?");
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "S1_변경사항저장.png"));
        ds.DismissCurrentDialog();
        await Task.Delay(400);

        // ─ P시리즈: ProgressDialog ─────────────────────────
        var (progress, _) = ds.ShowProgressDialog("펌웨어 업로드");
        // Progress is set to 35% so the captured bar shows part-way filled.
        progress.Report(0.35);
        await Task.Delay(600);
        CaptureWindowTo(Path.Combine(dir, "P1_펌웨어업로드진행.png"));
        ds.CloseProgressDialog();
        await Task.Delay(400);

        // ─ 완료 피드백 ─────────────────────────────────────
        ds.ShowToast("스크린샷 14장 촬영 완료!", DalnoDex.Desktop.Services.ToastType.Success);
    }

    private void CaptureWindowTo(string filePath)
    {
        // DialogOverlay:Collapsed 상태에서도 Window content 기준으로 렌더 (오버레이 포함).
        var root = (FrameworkElement)Content!;
        // Renders the window content. Sizes are truncated to whole pixels, and a zero size writes
        // no file.
        int w = (int)root.ActualWidth, h = (int)root.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // At 96 DPI, one bitmap pixel equals one device-independent unit, whatever the monitor
        // scaling.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        // FileMode.Create overwrites an earlier capture of the same name.
        using var fs = new FileStream(filePath, FileMode.Create);
        encoder.Save(fs);
    }

    private void OnScheduleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes are forwarded to the schedule view model's own preview refresh.
        if (DataContext is not MainViewModel vm) return;
        // 스케줄 선택 변경 시 미리보기 갱신
        vm.ScheduleVm.RefreshPreview();
    }
}
