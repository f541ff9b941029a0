using System.Net;
using System.Net.Sockets;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Services;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Tests.Messaging;

// Rules the jobs rest on: reply classifiers, the fallback chains' branches, factory-reset gates, no-reply handling.
public sealed class MessageServiceRuleTests : IDisposable
{
    private readonly BoardHost _link = new();

    public void Dispose() => _link.Dispose();

    [Theory]
    [InlineData("F", "", true)]
    [InlineData("F", "3", true)]
    [InlineData("F", "1", false)]     // M3 ' 1' argument refused: the board knows M3
    [InlineData("0", "", false)]
    public void CategoryUnsupportedIsBareFOrF3(string result, string data, bool unsupported) =>
        Assert.Equal(unsupported, MessageService.IsCategoryUnsupported(new AsciiCategoryResult(new AsciiParsedResponse("K0", result, data), true)));

    [Theory]
    [InlineData(",", """{"saved":1,"applied":2}""", true)]   // H8,{…}
    [InlineData("{", "\"play\":1}", true)]
    [InlineData("0", "", false)]
    [InlineData("{", "broken", false)]
    public void JsonBodyIsFoundBehindAnOptionalComma(string result, string data, bool isJson) =>
        Assert.Equal(isJson, new AsciiCategoryResult(new AsciiParsedResponse("H8", result, data), false).IsJson);

    [Theory]
    [InlineData(0, true)]
    [InlineData(15, true)]
    [InlineData(16, false)]
    [InlineData(-1, false)]
    public void FactoryResetAddressMustFitFourBits(int addr, bool valid) =>
        Assert.Equal(valid, MessageService.IsFactoryResetAddressValid(new AppSettings { IsRs485 = true, Rs485AddrNum = addr }));

    [Fact]
    public void KeilBoardsAreThePdFamily()
    {
        Assert.True(MessageService.IsKeilBoard(BoardModel.TryParse("PD318SE")));
        Assert.False(MessageService.IsKeilBoard(BoardModel.TryParse("DB520")));
        Assert.False(MessageService.IsKeilBoard(null));
    }

    // A board on an older firmware than the program believes (a stale cache): CJSON and positional H0 get F3, legacy 40 goes.
    [Fact]
    public async Task CjsonFallsToPositionalThenLegacy()
    {
        _link.Board.State.FirmwareInfoLine = DalnoDex.Stubs.BoardState.LegacyFirmwareLine;
        await _link.ConnectAsync();
        _link.Get<ConnectionService>().SetDetectedFirmwareVersion(new FirmwareVersion(4, 1, 5));

        var r = await _link.Get<MessageService>().SendCjsonCommandWithFallbackAsync(_link.Get<ConnectionService>(), "H0", JsonCommand.BuildH0Input(96, 32, 0),
            "009600320", "40", "02060", category: "화면구성");

        Assert.Equal(DispatchProtocol.Legacy, r.Value!.Protocol);
        Assert.Equal("02060", _link.Board.State.Settings["40"]);
        Assert.Equal(2, _link.Get<LogService>().Logs.Count(l => l.Message.StartsWith("TX[화면구성") && l.Message.Contains("H0")));
    }

    [Fact]
    public async Task FactoryResetGates()
    {
        await _link.ConnectAsync();
        Assert.Equal(FactoryResetOutcome.Ok, await _link.Get<MessageService>().SendFactoryResetAsync(FactoryResetLevel.Soft));

        _link.Get<ConnectionService>().SetDetectedFirmwareVersion(new FirmwareVersion(3, 6, 0));
        Assert.Equal(FactoryResetOutcome.Unsupported, await _link.Get<MessageService>().SendFactoryResetAsync(FactoryResetLevel.Soft));

        _link.Get<SettingService>().Update(s => s with { IsRs485 = true, Rs485AddrNum = 16 });
        Assert.Equal(FactoryResetOutcome.AddressInvalid, await _link.Get<MessageService>().SendFactoryResetAsync(FactoryResetLevel.Hard));
    }

    [Fact]
    public async Task BoardStatusErrorIsAFailure()
    {
        await _link.ConnectAsync();
        var r = await _link.Get<MessageService>().SendHexAsync((HexCommand)0x7F, [1]);
        Assert.False(r.IsSuccess);
        Assert.Contains("인식하지 못하는", r.Error);
    }

    [Fact]
    public async Task SilentBoardIsSentUnconfirmedAndStartsProbeCooldown()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);   // accepts, never answers
        silent.Start();
        try
        {
            await _link.ConnectAsync(s => s with { TcpPort = ((IPEndPoint)silent.LocalEndpoint).Port, ResponseLatencyMs = 300 });

            var r = await _link.Get<MessageService>().SendAsciiCategoryAsync("H8", "");
            Assert.Equal(FactoryResetOutcome.SentUnconfirmed, MessageService.ClassifyFromSendFailure(r.Error));
            Assert.Equal(FirmwareWarmupOutcome.NoResponse, await _link.Get<MessageService>().WarmupFirmwareCacheAsync(_link.Get<ConnectionService>()));
            Assert.True(_link.Get<ConnectionService>().IsProbeCooldownActive);
            Assert.Equal(FirmwareWarmupOutcome.Skipped, await _link.Get<MessageService>().WarmupFirmwareCacheAsync(_link.Get<ConnectionService>()));
        }
        finally
        {
            silent.Stop();
        }
    }
}
