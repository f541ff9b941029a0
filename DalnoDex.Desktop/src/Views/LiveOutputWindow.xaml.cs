using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

/// <summary>
/// 보드가 지금 표출하는 화면(LiveOutputFrameService의 프레임)을 LED 1개 = 배율 픽셀로 보여 준다.
/// 창이 열려 있는 동안 애니메이션을 돌리고, 크기·DPI가 바뀌면 뷰모델에 알린다.
/// </summary>
public partial class LiveOutputWindow : Window
{
    private readonly LiveOutputViewModel _vm;
    private readonly DispatcherTimer _tick;

    public LiveOutputWindow(LiveOutputViewModel vm)
    {
        _vm = vm;
        // DataContext is set before InitializeComponent so bindings resolve against the view model
        // on the first pass.
        DataContext = vm;
        InitializeComponent();

        // 플레이어들은 경과 시간만큼 나아가므로 틱 간격은 화면 갱신 주기 정도면 된다.
        _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _tick.Tick += (_, _) => _vm.TickAnimation();
        _vm.PropertyChanged += OnVmPropertyChanged;
        // The timer starts only once the window is loaded, and sizing waits until then because the
        // DPI is read from the visual tree.
        Loaded += (_, _) => { ApplyImageSize(); _tick.Start(); };
        SizeChanged += (_, _) => ReportMetrics();
        DpiChanged += (_, _) => { ApplyImageSize(); ReportMetrics(); };
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LiveOutputViewModel.Scale)
            or nameof(LiveOutputViewModel.FrameWidth)
            or nameof(LiveOutputViewModel.FrameHeight))
            ApplyImageSize();
    }

    // LED 한 개가 물리 픽셀 Scale개가 되도록 DIP 크기를 정한다.
    private void ApplyImageSize()
    {
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var (pw, ph) = LiveOutputMetrics.PhysicalSize(_vm.FrameWidth, _vm.FrameHeight, _vm.Scale);
        var (w, h) = LiveOutputMetrics.ToDip(pw, ph, dpi);
        OutputImage.Width = w;
        OutputImage.Height = h;
    }

    private void ReportMetrics()
    {
        if (!IsLoaded) return;
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Reports physical pixels, e.g. an ActualWidth of 800 DIP at a DPI scale of 1.25 gives
        // 1000.
        _vm.ReportWindowMetrics((int)Math.Round(ActualWidth * dpi), (int)Math.Round(ActualHeight * dpi), dpi);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops ticking and detaches from the view model so it no longer calls into this closed
        // window.
        _tick.Stop();
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.IsWindowOpen = false;
        base.OnClosed(e);
    }
}
