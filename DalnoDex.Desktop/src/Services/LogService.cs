using System.Collections.ObjectModel;
using DalnoDex.Desktop.Helpers;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 앱 로그. <see cref="Logs"/>는 앱 수명 동안 한 인스턴스이며 MainWindow가 Add/Reset을 구독한다.
/// 작업 스레드에서도 호출된다: WPF UI 스레드에서 만들어졌으면 다른 스레드의 기록은 그 Dispatcher로 넘기고,
/// Dispatcher가 없으면(테스트 등) 잠금으로 직렬화한다.
/// </summary>
public class LogService
{
    private readonly object _gate = new();
    private readonly SynchronizationContext? _ui;
    private readonly Thread? _uiThread;

    public LogService()
    {
        // WPF 타입을 직접 쓰지 않고 Dispatcher의 SynchronizationContext를 이름으로 알아본다.
        var ctx = SynchronizationContext.Current;
        // Matching on the type name keeps WPF out of this class; any other context, or none,
        // leaves _ui null, so every write takes the lock.
        if (ctx?.GetType().FullName == "System.Windows.Threading.DispatcherSynchronizationContext")
        {
            _ui = ctx;
            _uiThread = Thread.CurrentThread;
        }
    }

    public ObservableCollection<LogEntry> Logs { get; } = new();

    public void Debug(string message) => Add(LogLevel.Debug, message);
    public void Info(string message) => Add(LogLevel.Info, message);
    public void Warn(string message) => Add(LogLevel.Warning, message);
    public void Error(string message) => Add(LogLevel.Error, message);

    /// <summary>모든 줄을 지운다 (ObservableCollection.Clear → Reset 알림).</summary>
    public void Clear() => Run(() => Logs.Clear());

    private void Add(LogLevel level, string message)
    {
        // The timestamp is taken at the call, so an entry posted from a worker thread keeps its
        // call time even if the UI adds it later.
        var entry = new LogEntry(DateTime.Now, level, message);
        Run(() => Logs.Add(entry));
    }

    private void Run(Action action)
    {
        // Post does not wait, so a worker thread never blocks on the UI thread.
        if (_ui != null && Thread.CurrentThread != _uiThread)
        {
            _ui.Post(_ => action(), null);
            return;
        }
        lock (_gate) action();
    }
}
