using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;
using DalnoDex.Stubs;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>
/// Reads against the stand-in over TCP: what a write stored comes back. Where the view model's command ends in a WPF type
/// (DispatcherTimer, DialogService.Instance, a Window), the test makes the sends and uses the parsers of that command.
/// </summary>
public sealed class BoardReadTests : IDisposable
{
    private readonly BoardHost _b = new(responseLatencyMs: 1500);
    private MessageService Msg => _b.Get<MessageService>();
    private ConnectionService Conn => _b.Get<ConnectionService>();
    public void Dispose() => _b.Dispose();

    // 설정 탭 시간 동기화 / 읽기 (SettingsViewModel.SyncTimeAsync, ReadControllerTimeAsciiAsync, the HEX branch of ReadTimeAsync):
    // the board clock runs on from the time last set, whichever command set it.
    [Fact]
    public async Task ClockRunsOnFromTheTimeLastSet()
    {
        await _b.ConnectAsync();
        var set = new DateTime(2031, 2, 3, 4, 5, 6);
        // Date, weekday and time go as JSON on the category path. The joined digit string is the
        // legacy command's form of the same time.
        var sync = await Msg.SendCjsonCommandWithFallbackAsync(Conn, "K0", JsonCommand.BuildK0Input($"{set:yyMMdd}", (int)set.DayOfWeek, $"{set:HHmmss}"),
            $"{set:yyMMdd}{(int)set.DayOfWeek}{set:HHmmss}", "30", null);
        Assert.Equal(DispatchProtocol.Category, sync.Value!.Protocol);
        // At least one second passes, so the read below must show the clock running, not just the
        // time written.
        await Task.Delay(1100);
        var k0 = await Msg.SendAsciiCategoryAsync("K0", "");
        Assert.True(SettingsViewModel.TryFormatRtcJson(k0.Value!.Json!.Fields, out var shown));
        // Seconds 07..09 allow one to three seconds of running since the :06 that was written.
        Assert.Matches(@"^2031-02-03 \(월\) 04:05:0[7-9]$", shown);

        // The later read expects the first seconds of the next year, so this write also checks the
        // rollover of day, month and year.
        Assert.True((await Msg.SendHexAsync(HexCommand.TimeSync, [0x29, 0x12, 0x31, 1, 0x23, 0x59, 0x59])).IsSuccess);
        // Only six bytes are compared, because the seventh, the seconds, may already have moved
        // on.
        Assert.Equal([0x29, 0x12, 0x31, 1, 0x23, 0x59], (await Msg.SendHexAsync(HexCommand.TimeRead, [0x00])).Value!.Data[..6]);
        await Task.Delay(1100);
        var legacy = await Msg.SendAsciiAsync("31", "");
        // The legacy ASCII command reads this, and it must see the time that HEX set.
        Assert.Matches(@"^2030-01-01 \(화\) 00:00:0[0-2]$", SettingsViewModel.FormatAsciiTime(legacy.Value!.Result + legacy.Value.Data));
    }

    // 잔상 딜레이 (AfterimageDelayWindow.OnSend / ReadImageFadeBodyAsync) and 보드기능설정 (SaveBoardSettingsAsync / ReadBoardSettingsAsync):
    // P1 / P0 on the current firmware, the legacy pairs B4/B5 and B2/B3 on an older one.
    [Theory]
    [InlineData(BoardState.CurrentFirmwareLine, DispatchProtocol.Category)]
    [InlineData(BoardState.LegacyFirmwareLine, DispatchProtocol.Legacy)]
    public async Task AfterimageAndBoardFunctionsAreReadBack(string firmware, DispatchProtocol path)
    {
        // The firmware line decides which protocol the connection uses for every send below.
        _b.Board.State.FirmwareInfoLine = firmware;
        await _b.ConnectAsync();

        var sent = await Msg.SendCommandWithFallbackAsync(Conn, "P1", "B4", "12 34", loggingLabel: "잔상딜레이");
        Assert.Equal((path, true), (sent.Value!.Protocol, sent.Value.IsSuccess));
        // The value is read back on the same path the write took.
        var fade = Msg.ShouldUseCategoryCommand(Conn) ? (await Msg.SendAsciiCategoryAsync("P1", "")).Value!.Parsed : (await Msg.SendAsciiAsync("B5", "0")).Value!;
        Assert.Equal("12 34", fade.Result + fade.Data);

        var saved = await Msg.SendCjsonCommandWithFallbackAsync(Conn, "P0", JsonCommand.BuildP6Input(2, "0003", 1, 2, 5, 6, 7, "00"),
            " 02,0003,1,2,5,6,7,00", "B2", " 3,1,2,5,6,7");
        Assert.True(SettingsViewModel.IsBoardFunctionWriteConfirmed(saved.Value));
        var payload = (await Msg.SendCommandWithFallbackAsync(Conn, "P0", "B3", "", "0")).Value!.Payload.Trim();
        var p7 = JsonCommand.ParseP7Response(payload);
        // Only the category path answers with P7 JSON. The legacy reply is plain text.
        Assert.Equal(path == DispatchProtocol.Category, p7 is not null);
        // Debug comes back as the hex text "0003". Parsed in base 16 and printed with X it is "3",
        // the same as the legacy reply's first field.
        Assert.Equal("3,1,2,5,6,7,0", p7 is null ? payload : $"{Convert.ToInt32(p7.Debug, 16):X},{p7.Fn10},{p7.Fn4},{p7.Baud232},{p7.BaudTtl},{p7.Baud485},{p7.Address}");
    }

    // 색상모드 (SettingsViewModel.SendColorModeAsync / ReadColorModeAsync): the depth written is the depth read.
    [Fact]
    public async Task ColourModeWrittenIsReadBack()
    {
        await _b.ConnectAsync();
        // acceptAck lets a bare acknowledgement count as a reply.
        var write = await Msg.SendAsciiCategoryAsync("H3", SettingsViewModel.BuildColorModeWriteData(1), acceptAck: true);
        Assert.Equal(ColorModeWriteOutcome.Success, SettingsViewModel.ClassifyColorModeWriteOutcome(write.Value, write.Error));

        Assert.True(SettingsViewModel.TryParseColorModeRead((await Msg.SendAsciiCategoryAsync("H3", "")).Value, out int mode));
        Assert.Equal(1, mode);
    }

    // 진단 창 after a screen size was sent (SendScreenLayoutSetup's H0): firmware, board, size and build colour format.
    [Fact]
    public async Task DiagnosticsShowWhatTheBoardHolds()
    {
        await _b.ConnectAsync();
        var size = await Msg.SendCjsonCommandWithFallbackAsync(Conn, "H0", JsonCommand.BuildH0Input(144, 48, 0), "0144004800", "40", "03090");
        // 144 / 16 = 9 and 48 / 16 = 3 modules of 16 px, given as (3, 9).
        Assert.Equal((3, 9), SettingsViewModel.TryModulesFromH0Json(size.Value!.CategoryResponse!.Json!.RawJson, 16));
        var vm = _b.Get<DiagnosticsViewModel>();

        await vm.RefreshCommand.ExecuteAsync(null);

        // The size that the H0 send stored shows on the board line.
        Assert.Equal(("FW V4.1.5", "board DB520  (144x48)  CF:16C"), (vm.Result.FirmwareLine, vm.Result.BoardLine));
        // "CF:16C" on the board line is read as RGB565.
        Assert.Equal(TextImageColorFormat.Rgb565, vm.BoardColorFormat);
    }

    // 웹 화면 업데이트: W4/W5 before, the 0x9E upload (FirmwareService, as UploadAsync calls it), W4/W5 after. The board is set to
    // take an 8 KiB image: 512 KiB take about a minute over XMODEM, so the view model's own size check is left out.
    [Fact]
    public async Task WebImageResultAndVersionFollowTheUpload()
    {
        // The board's expected size and the file's length are set in one step. The "littlefs" mark
        // at offset 8 and the version JSON at offset 4096 are written below.
        var image = new byte[_b.Board.State.WwwImageSize = 8192];
        "littlefs"u8.CopyTo(image.AsSpan(8));
        """{"www_ver":"2.3.0","built":"2026-05-01"}"""u8.CopyTo(image.AsSpan(4096));
        var path = Path.Combine(_b.Dir, "www_fs.bin");
        File.WriteAllBytes(path, image);
        var vm = new WwwImageViewModel(_b.Get<FirmwareService>(), Msg, _b.Get<LogService>());
        await _b.ConnectAsync();

        await vm.ReadResultCommand.ExecuteAsync(null);
        // Before the upload there is no W4 result and no version to show.
        Assert.Equal(("", "표기 없음 (이미지에 .ver 파일이 없습니다)"), (vm.StatusText, vm.VersionText));

        await _b.Get<FirmwareService>().UploadWwwImageAsync(path, new Reports<double>(), default, _ => { });
        await vm.ReadResultCommand.ExecuteAsync(null);

        Assert.Equal("2.3.0", vm.VersionText);
        // The W4 line ends with the hash prefix of the exact image sent.
        Assert.Contains(_b.Get<LogService>().Logs, l => l.Message.StartsWith("[W4] res 1 성공")
            && l.Message.EndsWith("img " + WwwImageViewModel.Sha256Prefix16(image)));
    }

    // 사용자정의표출 (CustomSignalWindow → SettingsViewModel.SendCustomSignalAsync): H2 is taken and the board runs that signal.
    [Fact]
    public async Task CustomSignalIsTakenAndHeld()
    {
        await _b.ConnectAsync();
        Assert.True(await _b.Get<SettingsViewModel>().SendCustomSignalAsync("S08D1T1C0I0W128P0_a128"));
        // The board holds the signal text exactly as it was sent.
        Assert.Equal("S08D1T1C0I0W128P0_a128", _b.Board.State.Signal);
    }

    // 밝기 고급 창 CdS 읽기 (0x69, shown by HardwareTestService.FormatCdsStatus): the sensor level, and the brightness it gives in CdS mode.
    [Fact]
    public async Task CdsReadShowsTheSensorAndTheBrightnessItSets()
    {
        await _b.ConnectAsync();
        _b.Board.State.CdsLevel = 73;
        async Task<string> Read() => HardwareTestService.FormatCdsStatus((await Msg.SendHexAsync(HexCommand.BrightnessSunSensor, [0x00])).Value!.Data);
        // With auto off, the brightness stays at 100 % whatever the sensor reads.
        Assert.Equal("자동: OFF, 센서: 73%, 밝기: 100%", await Read());

        // the window's CdS mode: lux 20..80 → brightness 10..90
        Assert.True((await Msg.SendHexAsync(HexCommand.BrightnessContinuousLighting, [100, 100, 100, 100, 6, 0x16, 0x24, 0x34, 1, 20, 80, 10, 90])).IsSuccess);
        // A straight line through 20 → 10 and 80 → 90 gives 80.7 at 73, and the board shows 80.
        Assert.Equal("자동: ON, 센서: 73%, 밝기: 80%", await Read());
    }

    // 정보문구 창: ASCII sections 0 and 2 (SendInfoTextAsciiAsync; section 5 is refused, not reported sent), then HEX 0x96 (SendInfoTextHexAsync) — kept as info text, never shown as a message.
    [Fact]
    public async Task InfoTextIsKeptPerSection()
    {
        await _b.ConnectAsync();
        var vm = _b.Get<SettingsViewModel>();

        Assert.True(await vm.SendInfoTextAsciiAsync(0, "/P0000/X0010/Y0004/F0003/C1" + InfoTextCodeTable.ProtocolText(1) + "/C2" + InfoTextCodeTable.ProtocolText(3)));
        Assert.True(await vm.SendInfoTextAsciiAsync(2, "/P0002/X0010/Y0004/F0003/C7" + InfoTextCodeTable.ProtocolText(8)));
        Assert.False(await vm.SendInfoTextAsciiAsync(5, "/P0005/X0024/Y0004/F0002/C1날짜")); // F2: the board has info sections 0..3
        // Section 0 holds both items of its send, in order, each with the number given after /C.
        Assert.Equal(new BoardState.InfoItem[] { new(1, "20/i17"), new(2, "/i18") }, _b.Board.State.InfoText[0]);
        Assert.Equal([new BoardState.InfoItem(7, "/i20")], _b.Board.State.InfoText[2]);

        // Six zero codes for every section but 1, so only section 1 gets an item.
        int[] none = new int[6];
        Assert.True(await vm.SendInfoTextHexAsync(InfoMessagePayloadBuilder.Build(s =>
            new InfoTextSectionData(0, 0, 0, 0, 2, s == 1 ? [12, 0, 0, 0, 0, 0] : none, none))));
        Assert.Equal([new BoardState.InfoItem(1, "/i22")], _b.Board.State.InfoText[1]);
        // Info text never becomes a shown section.
        Assert.Empty(_b.Board.Snapshot().Sections);
    }
}
