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
        AppServices.Wire(Services);     // 스케줄 전송 ↔ 시뮬레이터·설정 탭 ↔ 표출창 화면, 폰트 다시 읽기

        // ── 메인 창 (다음 이슈): ThemeManager 적용, ScheduleTransferService 훅 연결, 그리고
        //    var w = new MainWindow { DataContext = Services.GetRequiredService<MainViewModel>() };
        //    MainWindow = w; DialogService.Instance.Initialize(w); w.Show();
        // 창이 아직 없으므로 보이지 않는 채로 남지 않게 끝낸다.
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (Services is { } sp) AppServices.Shutdown(sp);   // 자동 전송 멈춤, 시뮬레이터 슬롯·DCV2 경로 저장
        base.OnExit(e);
    }
}
