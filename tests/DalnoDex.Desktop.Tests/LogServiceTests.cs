using System.Collections.Specialized;
using DalnoDex.Desktop;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.Tests;

public class LogServiceTests
{
    // Log lines reach LogService.Logs with their levels (one instance from the container).
    [Fact]
    public void LinesReachLogsWithTheirLevels()
    {
        using var sp = AppServices.Build();
        var log = sp.GetRequiredService<LogService>();
        Assert.Same(log, sp.GetRequiredService<LogService>());

        log.Info("연결됨"); log.Warn("w"); log.Error("e"); log.Debug("d");

        Assert.Equal(
            new[] { (LogLevel.Info, "연결됨"), (LogLevel.Warning, "w"), (LogLevel.Error, "e"), (LogLevel.Debug, "d") },
            log.Logs.Select(x => (x.Level, x.Message)));
    }

    [Fact]
    public async Task WorkerThreadsLoseNoLineAndClearRaisesReset()
    {
        var log = new LogService();
        await Task.WhenAll(Enumerable.Range(0, 8).Select(t => Task.Run(() =>
        {
            for (int i = 0; i < 500; i++) log.Info($"{t}:{i}");
        })));
        Assert.Equal(4000, log.Logs.Count);

        var actions = new List<NotifyCollectionChangedAction>();
        log.Logs.CollectionChanged += (_, e) => actions.Add(e.Action);
        log.Clear();
        Assert.Equal(new[] { NotifyCollectionChangedAction.Reset }, actions);
        Assert.Empty(log.Logs);
    }
}
