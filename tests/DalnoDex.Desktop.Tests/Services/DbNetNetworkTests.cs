using DalnoDex.Desktop.Services;
using DalnoDex.Stubs;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>
/// The dbNet jobs of the 통신 tab (search, Set, Reset, DB300 INFO read / write) and the V2 discover over the network, with
/// the setting dbnetTarget at 127.0.0.1 (read through SettingService, as AppServices.Wire joins it) and the stand-in module (stubs/DbNetModule) on
/// 127.0.0.1:5108. The adapter the sockets bind is 127.0.0.1 too: nothing leaves the loopback, nothing is broadcast.
/// </summary>
[Collection(DbNetModuleUse)]
public sealed class DbNetNetworkTests : IDisposable
{
    /// <summary>The module's port is the program's fixed 5108: the tests that start one run one after another.</summary>
    public const string DbNetModuleUse = "dbNet module on 127.0.0.1:5108";

    private const string Adapter = "127.0.0.1";
    private readonly BoardHost _host = new();
    private readonly DbNetModule _module = new();

    public DbNetNetworkTests()
    {
        // This is set before any dbNet call, so the target is the loopback module and not a
        // default value.
        _host.Get<SettingService>().SetProperty("dbnetTarget", "127.0.0.1");
        // Settings is static and shared. The collection keeps the tests that set it from running
        // side by side.
        DbNetService.Settings = _host.Get<SettingService>();   // AppServices.Wire's line (Wire itself needs WPF types)
    }

    public void Dispose()
    {
        _module.Dispose();
        _host.Dispose();
    }

    [Fact]
    public void SearchFindsTheModuleAndShowsWhatASetChanged()
    {
        // Exactly one device is found, because only the module on the loopback answers.
        var dev = Assert.Single(DbNetService.Search(Adapter));
        Assert.Equal((_module.Mac, "127.0.0.1", 5000), (dev.Mac, dev.Ip, dev.Port));

        dev.Name = "LOBBY";
        dev.Port = 5001;
        dev.DhcpMode = 1;
        dev.KeepAlive = 30;
        Assert.True(DbNetService.SendSett(dev, Adapter));

        // A fresh search reads the values back from the module, not from dev.
        var after = Assert.Single(DbNetService.Search(Adapter));
        Assert.Equal((_module.Mac, "LOBBY", 5001, 1, 30), (after.Mac, after.Name, after.Port, after.DhcpMode, after.KeepAlive));
    }

    [Fact]
    public void ResetReachesTheModule()
    {
        Assert.True(DbNetService.SendReset(_module.Mac, Adapter));
        // The reset arrives asynchronously, so the test waits up to 3 s for the module to count
        // it.
        Assert.True(SpinWait.SpinUntil(() => _module.Resets == 1, 3000));
    }

    [Fact]
    public void Db300InfoWrittenReadsBack()
    {
        Assert.True(DbNetService.SendInfoWrite(_module.Mac, debug: 1, port: 1, baud: 3, bindIp: Adapter));
        var info = DbNetService.SendInfoReadAndReceive(_module.Mac, Adapter);

        Assert.NotNull(info);
        Assert.Equal((_module.Mac, 1, 1, 3, true), (info.Mac, info.DebugState, info.ConnectPort, info.BaudRateIdx, info.HasEthernet));
    }

    [Fact]
    public async Task V2DiscoverFindsTheModule()
    {
        var found = Assert.Single(await _host.Get<DbNetV2Service>().DiscoverAsync(Adapter));
        Assert.Equal((_module.Mac, "127.0.0.1", (ushort)5000, "DBNET", "2.1.0"), (found.Mac, found.Ip, found.Port, found.Name, found.FwVersion));
    }
}
