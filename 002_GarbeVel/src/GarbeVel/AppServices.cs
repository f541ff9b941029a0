using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop;

/// <summary>
/// 프로그램의 객체 그래프 (app-structure-and-jobs §1.4/§1.7). WPF 타입 없이 불리므로 테스트도 같은 그래프를 쓴다.
/// 아직 빌드에 들지 않은 클래스(DalnoDex.Desktop.csproj의 "for now" 묶음)는 들어오는 대로 여기에 더한다.
/// </summary>
public static class AppServices
{
    public static ServiceProvider Build(Action<IServiceCollection>? overrides = null)
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        overrides?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<EventBus>();
        services.AddSingleton<LogService>();
        // 설정: 데이터 폴더의 appsettings.json (테스트는 임시 파일의 저장소로 바꿔 끼운다).
        services.AddSingleton<IConfigRepository>(_ => new JsonConfigRepository());
        services.AddSingleton<SettingService>();
    }
}
