using DalnoDex.Desktop.Services;
using DalnoDex.Stubs;
using DibdProtocol.Protocol;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>
/// dbNet V2 read / write of one field to a unicast address, against the stand-in module (stubs/DbNetModule) on
/// 127.0.0.1:5108 (the port the service sends to). The discover is in DbNetNetworkTests.
/// </summary>
[Collection(DbNetNetworkTests.DbNetModuleUse)]
public sealed class DbNetV2Tests
{
    [Fact]
    public async Task FieldWrittenToAUnicastModuleReadsBack()
    {
        using var sp = AppServices.Build();
        var v2 = sp.GetRequiredService<DbNetV2Service>();
        // The module starts after the container. The shared collection keeps another test's module
        // off port 5108.
        using var module = new DbNetModule();

        // The port field goes as two raw bytes and must come back byte for byte.
        Assert.True(await v2.WriteFieldAsync("127.0.0.1", DibdNetV2FieldId.TcpPort, [0x89, 0x13]));
        var (ok, value) = await v2.ReadFieldAsync("127.0.0.1", DibdNetV2FieldId.TcpPort);

        Assert.True(ok);
        Assert.Equal(new byte[] { 0x89, 0x13 }, value);
    }

    [Fact]
    public async Task RefusedWriteOrReadReportsFailure()
    {
        using var sp = AppServices.Build();
        var v2 = sp.GetRequiredService<DbNetV2Service>();
        using var module = new DbNetModule();

        // A field the module lacks: it answers status 0x02 to both.
        Assert.False(await v2.WriteFieldAsync("127.0.0.1", DibdNetV2FieldId.UserPw, [1, 2]));
        Assert.False((await v2.ReadFieldAsync("127.0.0.1", DibdNetV2FieldId.UserPw)).Ok);
    }

    // 쓰기 is offered (the window's one FID list, the command's CanExecute) only for the fields the write command converts.
    [Fact]
    public void WriteIsOfferedOnlyForFieldsItConverts()
    {
        using var host = new BoardHost();
        var vm = host.Get<DalnoDex.Desktop.ViewModels.DbNetV2ViewModel>();
        vm.IsV2Mode = true;
        vm.TargetIp = "127.0.0.1";
        vm.FieldValue = "1";

        // CanExecute depends on the selected field, so each FID is selected in turn. The last one
        // stays selected.
        var offered = vm.AllFids.Where(f => { vm.SelectedFidItem = f; return vm.WriteFieldCommand.CanExecute(null); }).Select(f => f.Fid).ToList();

        Assert.Contains(DibdNetV2FieldId.Fid_IP, offered);
        Assert.DoesNotContain(DibdNetV2FieldId.TcpPort, offered);          // a module field: no conversion
        Assert.DoesNotContain(DibdNetV2FieldId.Fid_BoardID, offered);      // read-only
        // Every field offered must convert "1" to bytes, or the write would have nothing to send.
        Assert.All(offered, fid => Assert.NotNull(DalnoDex.Desktop.ViewModels.DbNetV2ViewModel.ConvertValueToBytes(fid, "1")));
    }

    [Theory]
    [InlineData("255.255.255.255")]
    [InlineData("127.0.0.255")]
    [InlineData("0.0.0.0")]
    [InlineData("")]
    public async Task BroadcastOrBlankTargetIsRefusedBeforeSending(string target)
    {
        using var sp = AppServices.Build();
        // The argument check refuses the target before any socket is opened, so no module is
        // needed.
        await Assert.ThrowsAsync<ArgumentException>(() => sp.GetRequiredService<DbNetV2Service>().ReadFieldAsync(target, DibdNetV2FieldId.TcpPort));
    }
}
