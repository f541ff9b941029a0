using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Stubs;
using DibdProtocol.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.Tests;

/// <summary>
/// The program's graph as AppServices joins it, settings on a temp file pointing at the stand-in board (TCP and DCV2 HTTP
/// on 127.0.0.1). DialogService.Instance is a WPF class, so dialogs are answered by <see cref="Dialogs"/>.
/// </summary>
public sealed class BoardHost : IDisposable
{
    private readonly ServiceProvider _sp;

    public BoardHost(int responseLatencyMs = 1000)
    {
        Board.Start();
        _sp = AppServices.Build(s => s
            .AddSingleton<IConfigRepository>(new JsonConfigRepository(Path.Combine(Dir, "appsettings.json")))
            .AddSingleton<IDialogService>(Dialogs));
        Get<SettingService>().Update(s => s with
        {
            ConnectType = TransportType.Tcp, TcpIp = "127.0.0.1", TcpPort = Board.TcpPort, IsAscii = true,
            ResponseLatencyMs = responseLatencyMs,
        });
    }

    public VirtualBoard Board { get; } = new();
    public ScriptedDialogs Dialogs { get; } = new();
    public string Dir { get; } = Directory.CreateTempSubdirectory("dalnodex-tests-").FullName;
    public T Get<T>() where T : notnull => _sp.GetRequiredService<T>();

    /// <summary>MainViewModel.ConnectAsync's first two steps, after an optional settings change.</summary>
    public async Task<Result> ConnectAsync(Func<AppSettings, AppSettings>? change = null)
    {
        var settings = Get<SettingService>();
        if (change is not null) settings.Update(change);
        var conn = Get<ConnectionService>();
        await conn.SwitchTransportAsync(settings.Current.ConnectType);
        return await conn.ConnectAsync(settings.Current);
    }

    public void Dispose()
    {
        _sp.Dispose();
        Board.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>Answers confirmations with <see cref="Confirm"/> and records toasts.</summary>
public sealed class ScriptedDialogs : IDialogService
{
    public bool Confirm { get; set; } = true;
    public List<(string Message, ToastType Type)> Toasts { get; } = [];
    public bool IsInitialized => true;
    public void ShowToast(string message, ToastType type = ToastType.Info) => Toasts.Add((message, type));
    public Task ShowAlertAsync(string title, string message, AlertType type = AlertType.Error) => Task.CompletedTask;
    public Task<bool> ShowConfirmAsync(string title, string message, string confirmText = "확인", string cancelText = "취소",
        bool isDestructive = false, bool defaultCancel = false) => Task.FromResult(Confirm);
    public Task<ConfirmResult> ShowSaveConfirmAsync(string title, string message) =>
        Task.FromResult(Confirm ? ConfirmResult.Yes : ConfirmResult.Cancel);
    public Task<int> ShowChoiceAsync(string title, string message, IReadOnlyList<string> options, int defaultIndex = 0,
        IReadOnlySet<int> disabledIndices = null!, IReadOnlySet<int> destructiveIndices = null!, string cancelText = "취소") =>
        Task.FromResult(defaultIndex);
    public (IProgress<double> Progress, CancellationToken Cancel) ShowProgressDialog(string title) =>
        (new Progress<double>(), CancellationToken.None);
    public void CloseProgressDialog() { }
    public void UpdateProgressMessage(string message) { }
}
