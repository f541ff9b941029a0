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
        // ScheduleTransferService — SimulatorViewModel이 빌드에 들면 (PreviewWindow·MultiMessageWindow·DefaultAttributeWindow 대기)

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

        // 뷰모델 (ScheduleViewModel, SettingsViewModel + FontVm, SimulatorViewModel,
        // LiveOutputViewModel, DiagnosticsViewModel, MainViewModel,
        // FontGroupRenderersProvider) — 빌드에 드는 대로
    }
}
