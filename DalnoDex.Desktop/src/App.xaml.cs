using System.Text;
using System.Windows;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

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

        // 저장된 테마를 먼저 입힌다: MainViewModel이 만들어질 때 ThemeManager.Current로 고른 견본을 표시한다.
        var settings = Services.GetRequiredService<SettingService>();
        ThemeManager.Apply(ThemeManager.Parse(settings.GetProperty("themeId")));

        // 메인 창: 자기 DataContext를 정하지 않고 OnDataContextChanged에서 모든 것을 잇는다.
        var window = new MainWindow { DataContext = Services.GetRequiredService<MainViewModel>() };
        MainWindow = window;
        DialogService.Instance.Initialize(window);   // DialogOverlay·ToastContainer가 메인 창에 있다
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (Services is { } sp) AppServices.Shutdown(sp);   // 자동 전송 멈춤, 시뮬레이터 슬롯·DCV2 경로 저장
        base.OnExit(e);
    }
}
