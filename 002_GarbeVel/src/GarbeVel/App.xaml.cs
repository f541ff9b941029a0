using System.Text;
using System.Windows;
using DalnoDex.Desktop.Helpers;

namespace DalnoDex.Desktop;

/// <summary>프로그램의 시작. 객체 그래프는 <see cref="AppServices"/> 한 곳에서 짜인다.</summary>
public partial class App : Application
{
    public static IServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // BleSettingWindow 등이 정적으로 Encoding.GetEncoding(949)를 쓴다.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        AppPaths.EnsureDirectories();
        Services = AppServices.Build();

        // ── 메인 창 (다음 이슈): ThemeManager 적용, ScheduleTransferService 훅 연결, 그리고
        //    var w = new MainWindow { DataContext = Services.GetRequiredService<MainViewModel>() };
        //    MainWindow = w; DialogService.Instance.Initialize(w); w.Show();
        // 창이 아직 없으므로 보이지 않는 채로 남지 않게 끝낸다.
        Shutdown();
    }
}
