using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Services;
using DalnoDex.Stubs;
using DibdProtocol.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.Tests.Messaging;

/// <summary>The program's services as AppServices joins them, settings on a temp file pointing at the stand-in board over TCP on 127.0.0.1.</summary>
public sealed class BoardLink : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dalnodex-msg-").FullName;
    private readonly ServiceProvider _sp;

    public BoardLink()
    {
        Board.Start();
        _sp = AppServices.Build(s => s.AddSingleton<IConfigRepository>(new JsonConfigRepository(Path.Combine(_dir, "appsettings.json"))));
        Settings.Update(s => s with { ConnectType = TransportType.Tcp, TcpIp = "127.0.0.1", TcpPort = Board.TcpPort, IsAscii = true });
    }

    public VirtualBoard Board { get; } = new();
    public SettingService Settings => _sp.GetRequiredService<SettingService>();
    public ConnectionService Conn => _sp.GetRequiredService<ConnectionService>();
    public MessageService Msg => _sp.GetRequiredService<MessageService>();
    public LogService Log => _sp.GetRequiredService<LogService>();

    /// <summary>MainViewModel.ConnectAsync's first two steps.</summary>
    public async Task<Helpers.Result> ConnectAsync(Func<AppSettings, AppSettings>? change = null)
    {
        if (change is not null) Settings.Update(change);
        await Conn.SwitchTransportAsync(Settings.Current.ConnectType);
        return await Conn.ConnectAsync(Settings.Current);
    }

    public void Dispose()
    {
        _sp.Dispose();
        Board.Dispose();
        Directory.Delete(_dir, recursive: true);
    }
}
