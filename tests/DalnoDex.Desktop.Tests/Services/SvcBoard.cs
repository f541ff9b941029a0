using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Services;
using DalnoDex.Stubs;
using DibdProtocol.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>The stand-in board on 127.0.0.1 and the program's services as AppServices joins them, settings on a temp file (TCP → the board).</summary>
public sealed class SvcBoard : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("dalnodex-svc-").FullName;
    private readonly ServiceProvider _sp;

    public SvcBoard()
    {
        Board.Start();
        _sp = AppServices.Build(s => s.AddSingleton<IConfigRepository>(new JsonConfigRepository(Path.Combine(Dir, "appsettings.json"))));
        Get<SettingService>().Update(s => s with
        {
            ConnectType = TransportType.Tcp, TcpIp = "127.0.0.1", TcpPort = Board.TcpPort, IsAscii = true, ResponseLatencyMs = 1500,
        });
    }

    public VirtualBoard Board { get; } = new();
    public T Get<T>() where T : notnull => _sp.GetRequiredService<T>();

    /// <summary>MainViewModel.ConnectAsync's link steps.</summary>
    public async Task ConnectAsync()
    {
        var conn = Get<ConnectionService>();
        await conn.SwitchTransportAsync(TransportType.Tcp);
        Assert.True((await conn.ConnectAsync(Get<SettingService>().Current)).IsSuccess);
    }

    public void Dispose()
    {
        _sp.Dispose();
        Board.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>Records every report on the caller's thread (Progress&lt;T&gt; would post them later).</summary>
public sealed class Reports<T> : IProgress<T>
{
    public readonly List<T> Values = new();
    public void Report(T value) { lock (Values) Values.Add(value); }
}
