using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.Services.Transfer;
using DibdProtocol.Dcv2;
using DibdProtocol.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop;

/// <summary>
/// 프로그램의 객체 그래프 (app-structure-and-jobs §1.4/§1.7). 모두 싱글턴: 같은 인스턴스를 컨테이너와
/// MainViewModel이 함께 쓴다. WPF 타입 없이 불리므로 테스트도 이 그래프를 쓴다 (WPF 타입을 가진 것은 팩토리로
/// 등록해 꺼낼 때만 만든다). 아직 빌드에 들지 않은 클래스(DalnoDex.Desktop.csproj의 "for now" 묶음)는
/// 들어오는 대로 아래 순서 자리에 더한다.
/// </summary>
public static class AppServices
{
    public static ServiceProvider Build(Action<IServiceCollection>? overrides = null)
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        overrides?.Invoke(services);
        // 빠진 등록·생성자 인자는 시작할 때 바로 드러나게 한다.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    public static void ConfigureServices(IServiceCollection services)
    {
        // 바탕: 메시지 브로커, 로그, 설정 (데이터 폴더의 appsettings.json; 테스트는 임시 파일의 저장소로 바꿔 끼운다)
        services.AddSingleton<EventBus>();
        services.AddSingleton<LogService>();
        services.AddSingleton<IConfigRepository>(_ => new JsonConfigRepository());
        services.AddSingleton<SettingService>();
        services.AddSingleton<IDialogService>(_ => DialogService.Instance);

        // 연결: 통신 방식별 링크, 전송 세션
        services.AddSingleton<TransportRegistry>();
        services.AddSingleton<TransferSessionService>();
        services.AddSingleton<ConnectionService>();
        services.AddSingleton<MessageService>();                 // 현재 링크로 HEX/ASCII 명령, 펌웨어 캐시 채우기
        services.AddSingleton<FirmwareService>();                // 펌웨어 정보·라이선스(표시만)·XMODEM 업로드

        // 스케줄·콘텐츠: DCV2 콘텐츠 (ETag 캐시)
        services.AddSingleton<IDcv2Client>(_ => new Dcv2HttpClient());
        services.AddSingleton<Dcv2ContentService>();
        services.AddSingleton(_ => new DatFileService());          // 기본 이미지 폴더 (AppPaths.ImageDir)
        services.AddSingleton<ScheduleFileService>();
        services.AddSingleton<BlockTransferService>();

        // 포트: 블루투스 COM 포트 판별(캐시), 포트 감시, BLE 시리얼
        services.AddSingleton<BleBthPortResolver>();
        services.AddSingleton<SerialPortMonitor>();
        services.AddSingleton<BleSerialClient>();

        // dbNet V2 모듈 설정
        services.AddSingleton<DbNetV2Service>();
        services.AddSingleton<ViewModels.DbNetV2ViewModel>();

        // DCV2 모니터링 창의 뷰모델 (재생 V3/V4는 MessageService로)
        services.AddSingleton<ViewModels.Dcv2ViewModel>();

        // 표출창 화면 (ScheduleMirror·송출 이벤트 연결은 App — 그 클래스들이 빌드에 들 때)
        services.AddSingleton<Services.Preview.LiveOutputFrameService>();

        // 설정 탭: 폰트 그룹 설정 (SettingsViewModel.FontVm과 같은 인스턴스), 진단(DB720 /status 포함), 설정
        services.AddSingleton<ViewModels.FontSettingsViewModel>();
        services.AddSingleton<Db720StatusService>();
        services.AddSingleton<ViewModels.DiagnosticsViewModel>();
        services.AddSingleton<ViewModels.SettingsViewModel>();

        // 뷰모델 (§1.4 — MainViewModel과 창들이 같은 인스턴스를 쓰므로 모두 싱글턴). HubMode·WwwImage·Preview의
        // 뷰모델은 각 창/시뮬레이터가 new로 만든다. 훅 연결은 Wire, 끝낼 때의 저장은 Shutdown.
        services.AddSingleton<ScheduleTransferService>();
        services.AddSingleton<ViewModels.ScheduleViewModel>();
        services.AddSingleton<ViewModels.SimulatorViewModel>();
        services.AddSingleton<Services.Preview.FontGroupRenderersProvider>();
        services.AddSingleton<ViewModels.LiveOutputViewModel>();
        services.AddSingleton<ViewModels.MainViewModel>();
    }

    /// <summary>
    /// 시작할 때 한 번: 객체들 사이의 훅 (app-structure §1.5). 스케줄 전송은 페이지 문구·정보문구를 시뮬레이터·설정 탭에서
    /// 읽고, 성공한 전송·실시간 문구·LED 전원·화면 채우기·섹션 효과·페이지 수·페이지 초기화·배경 이미지·화면구성은 표출창 화면이
    /// 따라간다. 폰트를 바꾸면 미리보기 폰트를 다시 읽는다.
    /// </summary>
    public static void Wire(IServiceProvider sp)
    {
        var schedule = sp.GetRequiredService<ScheduleTransferService>();
        var simulator = sp.GetRequiredService<ViewModels.SimulatorViewModel>();
        var settingsVm = sp.GetRequiredService<ViewModels.SettingsViewModel>();
        var fonts = sp.GetRequiredService<Services.Preview.FontGroupRenderersProvider>();
        var live = sp.GetRequiredService<Services.Preview.LiveOutputFrameService>();

        schedule.PageSlotsProvider = page => simulator.SnapshotPageSlots(page)!;   // 빈 섹션은 null — 전송 쪽이 건너뛴다
        schedule.InfoSectionProvider = settingsVm.GetInfoTextSection;
        schedule.ScheduleMirror = live.MirrorSchedule;
        settingsVm.FontVm.OnFontsChanged = fonts.Reload;
        DbNetService.Settings = sp.GetRequiredService<SettingService>();   // dbNet·V2 명령을 보낼 주소 (설정 dbnetTarget)

        live.FontProvider = () => fonts.Current;
        live.PageSectionsProvider = simulator.SnapshotPageSections;
        simulator.HexMessageSent += payload => live.ShowRealtimeMessage(payload);
        simulator.AsciiMessageSent += (packet, _) =>
        {
            if (Services.Preview.PreviewInputAdapter.FromAsciiPacket(packet).Spec is { } spec) live.ShowRealtimeSpec(spec);
        };
        settingsVm.LedPowerSent += live.SetPower;
        settingsVm.ScreenFillSent += live.FillScreen;
        settingsVm.SectionEffectSent += live.SetSimultaneousCycle;
        settingsVm.PageCountSent += live.SetPageCount;
        settingsVm.PageResetSent += _ => live.RestartPageCycle();
        settingsVm.BackgroundImageSent += live.SetBackgroundImage;
        settingsVm.ScreenSizeSent += live.Resize;
    }

    /// <summary>끝낼 때: 자동 전송을 멈추고, 시뮬레이터 슬롯과 DCV2 창의 마지막 파일 경로를 저장한다.</summary>
    public static void Shutdown(IServiceProvider sp)
    {
        sp.GetRequiredService<ViewModels.SettingsViewModel>().StopAutoTransferForShutdown();
        sp.GetRequiredService<ViewModels.SimulatorViewModel>().SaveAllSlots();
        sp.GetRequiredService<ViewModels.Dcv2ViewModel>().SaveSettings();
    }
}
