/*
 * Tests JsonConfigRepository and SettingService against a settings file in a per-test temp folder.
 * Values set through the service are read back by a new repository: a camelCase AppSettings key, a
 * short alias key, a free key and a record update. A broken file or a bad value falls back to
 * defaults, and a write whose folder cannot be made throws IOException and stores nothing.
 */
using DalnoDex.Desktop;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dalnodex-settings-").FullName;
    /// <summary>
    /// The first test does not create the Data subfolder, so saving must create it.
    /// </summary>
    private string FilePath => Path.Combine(_dir, "Data", JsonConfigRepository.FileName);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // A value set through SettingService is there after a new repository loads the file.
    [Fact]
    public void SettingsSetThroughTheServicePersistToTheFile()
    {
        using (var sp = AppServices.Build(s => s.AddSingleton<IConfigRepository>(new JsonConfigRepository(FilePath))))
        {
            var settings = sp.GetRequiredService<SettingService>();
            settings.SetProperty("displayRowSize", "3");          // an AppSettings value by its camelCase key
            settings.SetProperty("pageMsgCnt", "5");              // the callers' short key for PageMsgCount
            settings.SetProperty("signal_memo_A", "메모");          // a free key
            settings.Update(s => s with { TcpIp = "127.0.0.1", TcpPort = 5001, ConnectType = TransportType.Tcp });
            Assert.Equal(3, settings.Current.DisplayRowSize);
        }

        // Built outside the container on a new repository, so only the file can supply these
        // values.
        var reloaded = new SettingService(new JsonConfigRepository(FilePath), new EventBus());
        Assert.Equal(3, reloaded.Current.DisplayRowSize);
        Assert.Equal(5, reloaded.Current.PageMsgCount);
        Assert.Equal(("127.0.0.1", 5001, TransportType.Tcp),
            (reloaded.Current.TcpIp, reloaded.Current.TcpPort, reloaded.Current.ConnectType));
        Assert.Equal("메모", reloaded.GetProperty("signal_memo_A"));
        Assert.Null(reloaded.GetProperty("never_set"));        // callers fall back with `?? default`
    }

    [Fact]
    public void BrokenFileOrValueFallsBackToDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, "{ not json");
        // Unparseable JSON yields an AppSettings equal to a new default instance.
        Assert.Equal(new AppSettings(), new JsonConfigRepository(FilePath).Load());

        File.WriteAllText(FilePath, """{ "displayRowSize": "many", "tcpPort": "6000" }""");
        var loaded = new JsonConfigRepository(FilePath).Load();
        // A bad field falls back to its own default, while the port, given as the string 6000, is
        // still read as a number.
        Assert.Equal((new AppSettings().DisplayRowSize, 6000), (loaded.DisplayRowSize, loaded.TcpPort));
    }

    [Fact]
    public void FailedWriteLeavesEarlierValues()
    {
        var blocker = Path.Combine(_dir, "blocker");
        // A plain file at the folder's path makes the directory creation fail.
        File.WriteAllText(blocker, "");                        // a file where the folder should be
        var repo = new JsonConfigRepository(Path.Combine(blocker, JsonConfigRepository.FileName));

        Assert.ThrowsAny<IOException>(() => repo.SetProperties(new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" }));
        // The failed batch leaves no value behind, not even the first key.
        Assert.Null(repo.GetProperty("a"));
    }
}
