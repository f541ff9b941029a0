using System.Windows;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

/// <summary>
/// 시뮬레이터 메시지의 LED 미리보기. 처음 뜰 때 메인 창 옆(우→좌→위→우상단)에 놓이고,
/// 닫히면 뷰모델(렌더링 구독)을 정리한다.
/// </summary>
public partial class PreviewWindow : Window
{
    private readonly PreviewViewModel _vm;

    /// <summary>배치 계산 기록용(시뮬레이터가 로그의 Debug로 잇는다).</summary>
    public Action<string>? PlacementDebugLog { get; set; }

    public PreviewWindow(PreviewViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // Placement waits for Loaded because ActualWidth and ActualHeight are zero before the
        // first layout.
        Loaded += (_, _) => PlaceBesideMainWindow();
    }

    private void PlaceBesideMainWindow()
    {
        var main = Application.Current?.MainWindow;
        // Skipped when there is no main window, when this window is itself the main window, or
        // when the main window has not loaded yet.
        if (main is null || ReferenceEquals(main, this) || !main.IsLoaded) return;

        // WorkArea와 창 좌표는 둘 다 WPF 논리 단위(DIP)다.
        var wa = SystemParameters.WorkArea;
        var result = AdjacentWindowPlacement.Compute(
            new AdjacentWindowPlacement.PlacementRect(wa.X, wa.Y, wa.Width, wa.Height),
            new AdjacentWindowPlacement.PlacementRect(main.Left, main.Top, main.ActualWidth, main.ActualHeight),
            ActualWidth, ActualHeight);
        Left = result.Left;
        Top = result.Top;
        PlacementDebugLog?.Invoke($"미리보기 창 배치: {result.Side} ({result.Left:0},{result.Top:0}) {ActualWidth:0}×{ActualHeight:0}");
    }

    protected override void OnClosed(EventArgs e)
    {
        // The window owns the view model and disposes it when it closes.
        _vm.Dispose();
        base.OnClosed(e);
    }
}
