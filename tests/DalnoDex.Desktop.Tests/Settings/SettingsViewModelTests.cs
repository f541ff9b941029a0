/*
 * Tests SettingsViewModel in two ways. Some tests build a container with AppServices.Build, where
 * a JsonConfigRepository on a temp folder replaces the settings store, so a second Build reads
 * back what the first one saved. The rest call the view model's static decision helpers with
 * hand-built replies. The container tests cover favourites, the saved signal filter and pattern
 * mode. The static tests cover the firmware model check, screen size read-back, R2 unlock, API key
 * and colour mode classifications.
 */
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using DibdProtocol.Transport;
using Microsoft.Extensions.DependencyInjection;
using Outcome = DalnoDex.Desktop.ViewModels.SettingsViewModel.ScreenSizeReadBackOutcome;

namespace DalnoDex.Desktop.Tests.Settings;

public sealed class SettingsViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit makes one class instance per test, so each test gets its own folder and settings file,
    /// and Dispose removes them.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dalnodex-settingsvm-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>The graph as the program joins it, on a settings file in a temp folder.</summary>
    private ServiceProvider Build() => AppServices.Build(s =>
        s.AddSingleton<IConfigRepository>(new JsonConfigRepository(Path.Combine(_dir, JsonConfigRepository.FileName))));

    // The settings tab's view model comes up from the container with its font part, and a favourite
    // toggled there is marked in the list, saved, and shown as registered by the next start.
    [Fact]
    public void FavouriteIsMarkedSavedAndRestored()
    {
        string name;
        using (var sp = Build())
        {
            var vm = sp.GetRequiredService<SettingsViewModel>();
            // Assert.Same requires FontVm to be the very instance the container hands out.
            Assert.Same(sp.GetRequiredService<FontSettingsViewModel>(), vm.FontVm);
            // The entry under test is wherever SelectedSignalIndex starts, and its catalog name is
            // what the favourites setting stores.
            name = DisplaySignalData.Signals[vm.SelectedSignalIndex].Name;
            Assert.Equal("★ 등록", vm.FavoriteButtonText);

            // One toggle must change three things: the button text, the list label (which gains
            // the star prefix) and the stored favourites value.
            vm.ToggleFavoriteCommand.Execute(null);

            Assert.Equal("★ 해제", vm.FavoriteButtonText);
            Assert.Contains(vm.SignalDisplayNames, r => r.CatalogIndex == vm.SelectedSignalIndex && r.Label == "★ " + name);
            Assert.Equal(name, sp.GetRequiredService<SettingService>().GetProperty("signal_favorites"));
        }

        // A new container on the same file, so only what was written to the settings file can make
        // the button read as registered here.
        using (var sp = Build())
        {
            var vm = sp.GetRequiredService<SettingsViewModel>();
            Assert.Equal("★ 해제", vm.FavoriteButtonText);
            vm.ToggleFavoriteCommand.Execute(null);                   // and off again
            // Toggling off the only favourite leaves an empty string, not a missing key.
            Assert.Equal("", sp.GetRequiredService<SettingService>().GetProperty("signal_favorites"));
        }
    }

    // A saved filter selection is restored at start and narrows the list; pattern mode merges equal patterns
    // and keeps the selected entry as its group's representative.
    [Fact]
    public void SavedFilterNarrowsListAndPatternModeMergesEqualPatterns()
    {
        // Rows come straight from SignalFilter, apart from the view model, and serve as the
        // reference for every check below.
        var rows = SignalFilter.BuildRows();
        // Picks the first scan value that some row really has, so the restored filter cannot leave
        // the list empty.
        int scan = SignalFilter.AllValues(rows, SignalFilter.Field.Scan)
            .First(v => rows.Any(r => SignalFilter.ValueOf(r, SignalFilter.Field.Scan) == v));
        // The value is saved with a leading space and an extra non-numeric token. The view model
        // built next must still apply the scan value and show a non-empty, narrowed list.
        using (var sp = Build())
            sp.GetRequiredService<SettingService>().SetProperty("signal_filter_scan", $" {scan}, x");

        using (var sp = Build())
        {
            var vm = sp.GetRequiredService<SettingsViewModel>();
            Assert.True(vm.IsSignalFilterActive);
            Assert.NotEmpty(vm.SignalDisplayNames);
            Assert.All(vm.SignalDisplayNames, r => Assert.Equal(scan, SignalFilter.ValueOf(rows[r.CatalogIndex], SignalFilter.Field.Scan)));
            // Unclassified rows are left out of the total; with 12 entries shown out of 80
            // classified rows the summary reads 12/80 followed by the suffix.
            int total = rows.Count(r => !r.IsUnclassified);
            Assert.Equal($"{vm.SignalDisplayNames.Count}/{total}종", vm.FilterSummary);
        }

        using (var sp = Build())
        {
            // The filter is cleared before this container's view model is resolved, so pattern
            // mode is judged over the whole classified list.
            sp.GetRequiredService<SettingService>().SetProperty("signal_filter_scan", "");
            var vm = sp.GetRequiredService<SettingsViewModel>();
            var all = DisplaySignalData.Signals;
            // the entry whose pattern is shared with earlier ones, selected: it stands for its group
            int shared = Enumerable.Range(0, all.Length).Last(i =>
                all[i].SignalString is { } p && rows[i].Header is not null && all.Take(i).Any(e => e.SignalString == p));
            // The chosen entry is the last one whose pattern already appears at a lower index and
            // whose row has a header. Together with the asserts below, this shows that the shown
            // member of a group follows the selection, not the first occurrence of the pattern.
            vm.SelectedSignalIndex = shared;

            vm.ToggleSignalLabelCommand.Execute(null);

            var patterns = vm.SignalDisplayNames.Select(r => all[r.CatalogIndex].SignalString).ToList();
            // No pattern may be shown twice.
            Assert.Equal(patterns.Distinct().Count(), patterns.Count);
            // Every pattern of a classified row must still appear once, so merging drops only
            // duplicates.
            Assert.Equal(rows.Where(r => !r.IsUnclassified).Select(r => r.SignalString).Distinct().Count(), patterns.Count);
            Assert.Contains(vm.SignalDisplayNames, r => r.CatalogIndex == shared && r.Label == all[shared].SignalString);
        }
    }

    /// <summary>
    /// For a board model, a model read from the file and the armed flag: the same model, or an
    /// unknown file model, proceeds. A variant of the same line (PD318SD to PD318SE) is blocked
    /// unless armed, and then asks to confirm. Another line (PD720SD) is blocked even when armed.
    /// </summary>
    [Theory]
    [InlineData("PD318SD", "PD318SD", false, FirmwareModelCheckDecision.Proceed)]
    [InlineData("PD318SD", null, false, FirmwareModelCheckDecision.Proceed)]          // file model unknown: no check
    [InlineData("PD318SD", "PD318SE", false, FirmwareModelCheckDecision.Block)]        // variant switch needs R2 unlock
    [InlineData("PD318SD", "PD318SE", true, FirmwareModelCheckDecision.ConfirmVariantSwitch)]
    [InlineData("PD318SD", "PD720SD", true, FirmwareModelCheckDecision.Block)]         // other line-up even when armed
    public void FirmwareModelCheck(string? board, string? file, bool armed, FirmwareModelCheckDecision expected) =>
        Assert.Equal(expected, SettingsViewModel.DecideFirmwareModelCheck(board, file, armed));

    [Fact]
    public void GenerationMismatchOnlyWhenBothKnownAndDifferent()
    {
        // A mismatch needs both generations known and different; a null board generation is no
        // mismatch.
        Assert.True(SettingsViewModel.IsGenerationMismatch("e", "legacy_v1"));
        Assert.False(SettingsViewModel.IsGenerationMismatch("e", "e"));
        Assert.False(SettingsViewModel.IsGenerationMismatch(null, "e"));
    }

    [Fact]
    public void ScreenSizeReadBack()
    {
        // The JSON sizes are divided by the module size 16: v 48 / 16 = 3 and h 144 / 16 = 9,
        // giving (3, 9).
        Assert.Equal((Outcome.Applied, (3, 9)), SettingsViewModel.ClassifyScreenSizeReadBack("H0", "", "", """{"h":"144","v":48}""", 16));
        Assert.Equal((Outcome.Applied, (2, 8)), SettingsViewModel.ClassifyScreenSizeReadBack("H0", "0", "128003200", null, 16));
        // Body F means unsupported; the size pair is null whenever the outcome is not Applied.
        Assert.Equal((Outcome.Unsupported, null), SettingsViewModel.ClassifyScreenSizeReadBack("H0", "F", "", null, 16));
        Assert.Equal((Outcome.Unverified, null), SettingsViewModel.ClassifyScreenSizeReadBack(null, null, null, null, 16));   // no reply
        Assert.Equal((Outcome.Unverified, null), SettingsViewModel.ClassifyScreenSizeReadBack("H0", "0", "", null, 16));      // bare ack
        Assert.Equal((Outcome.Unverified, null), SettingsViewModel.ClassifyScreenSizeReadBack("H0", "", "", """{"h":8,"v":48}""", 16)); // < 1 module

        // A read-back is wanted only for the Category protocol, and only when the apply reply did
        // not already carry a parsed size.
        Assert.True(SettingsViewModel.ShouldReadBackAppliedSize(DispatchProtocol.Category, parsed: false));
        Assert.False(SettingsViewModel.ShouldReadBackAppliedSize(DispatchProtocol.Category, parsed: true));
        Assert.False(SettingsViewModel.ShouldReadBackAppliedSize(DispatchProtocol.Legacy, parsed: false));
    }
    /// <summary>
    /// Builds a reply from a message type and body with an empty third field. The flag, false by
    /// default, marks a network link, which changes how an empty body is read.
    /// </summary>
    private static AsciiCategoryResult Reply(string msgType, string body, bool network = false) =>
        new(new AsciiParsedResponse(msgType, body, ""), network);

    [Fact]
    public void R2UnlockOutcomeAndArmedTarget()
    {
        // Over serial, both body 0 and an empty body count as success, while F means the key did
        // not match.
        Assert.Equal(R2UnlockOutcome.Success, SettingsViewModel.ClassifyR2UnlockOutcome(Reply("R5", "0")));
        Assert.Equal(R2UnlockOutcome.Success, SettingsViewModel.ClassifyR2UnlockOutcome(Reply("R5", "")));          // serial: empty = ACK
        Assert.Equal(R2UnlockOutcome.KeyMismatch, SettingsViewModel.ClassifyR2UnlockOutcome(Reply("R5", "F")));
        // The same empty body over a network link proves nothing, as does a reply of another type
        // or none at all.
        Assert.Equal(R2UnlockOutcome.NotSupportedOrNoResponse, SettingsViewModel.ClassifyR2UnlockOutcome(Reply("R5", "", network: true)));
        Assert.Equal(R2UnlockOutcome.NotSupportedOrNoResponse, SettingsViewModel.ClassifyR2UnlockOutcome(Reply("H3", "0")));  // not the R5 reply
        Assert.Equal(R2UnlockOutcome.NotSupportedOrNoResponse, SettingsViewModel.ClassifyR2UnlockOutcome(null));
        // Of these outcomes, only a key mismatch disarms the unlock after a resend.
        Assert.False(SettingsViewModel.ShouldDisarmR2UnlockAfterResend(R2UnlockOutcome.Success));
        Assert.True(SettingsViewModel.ShouldDisarmR2UnlockAfterResend(R2UnlockOutcome.KeyMismatch));

        // armed for one board only: another RS485 address or link is another target
        var tcp = new AppSettings { ConnectType = TransportType.Tcp, TcpIp = "127.0.0.1", TcpPort = 5000 };
        // The signature of the link the unlock was armed on; arming holds only while the current
        // link's signature matches it.
        string armed = SettingsViewModel.BuildCommTargetSignature(tcp);
        // A with {} copy has equal values, so its signature matches. A changed RS485 address or
        // TCP port is another target, and a null armed signature matches nothing.
        Assert.True(SettingsViewModel.IsR2UnlockArmedFor(armed, SettingsViewModel.BuildCommTargetSignature(tcp with { })));
        Assert.False(SettingsViewModel.IsR2UnlockArmedFor(armed, SettingsViewModel.BuildCommTargetSignature(tcp with { IsRs485 = true, Rs485AddrNum = 3 })));
        Assert.False(SettingsViewModel.IsR2UnlockArmedFor(armed, SettingsViewModel.BuildCommTargetSignature(tcp with { TcpPort = 5001 })));
        Assert.False(SettingsViewModel.IsR2UnlockArmedFor(null, armed));
    }

    /// <summary>
    /// Each W reply body maps to one outcome. W2 with O is an older firmware's delete reply, while
    /// F4 or a reply of another type falls into the rejected-or-no-response case.
    /// </summary>
    [Theory]
    [InlineData("W0", "0", ApiKeyOutcome.Success)]
    [InlineData("W2", "O", ApiKeyOutcome.Success)]                      // old firmware, delete
    [InlineData("W0", "F1", ApiKeyOutcome.FormatError)]
    [InlineData("W0", "E", ApiKeyOutcome.FormatError)]
    [InlineData("W0", "S", ApiKeyOutcome.TooShort)]
    [InlineData("W0", "L", ApiKeyOutcome.TooLong)]
    [InlineData("W0", "F5", ApiKeyOutcome.NvsWriteFailed)]
    [InlineData("W0", "W", ApiKeyOutcome.NvsWriteFailed)]
    [InlineData("W0", "F4", ApiKeyOutcome.RejectedNotSerialOrNoResponse)]  // over a network link
    [InlineData("R5", "0", ApiKeyOutcome.RejectedNotSerialOrNoResponse)]   // not a W reply
    public void ApiKeyReplyClassification(string msgType, string body, ApiKeyOutcome expected) =>
        Assert.Equal(expected, SettingsViewModel.ClassifyApiKeyOutcome(Reply(msgType, body)));

    [Fact]
    public void ApiKeyInputRules()
    {
        // Letters, digits and - _ . ~ pass, while ! and brackets fail.
        Assert.True(SettingsViewModel.IsValidApiKeyChars("Abc-09_.~"));
        Assert.False(SettingsViewModel.IsValidApiKeyChars("abc![x]"));
        // The key field is cleared after a successful delete but not after a successful set.
        Assert.True(SettingsViewModel.ShouldClearApiKeyAfter(ApiKeyOutcome.Success, isDelete: true));
        Assert.False(SettingsViewModel.ShouldClearApiKeyAfter(ApiKeyOutcome.Success, isDelete: false));
    }

    [Fact]
    public void ColourModeGateAndAutoSend()
    {
        // Of these cases, only DB720 with build limit 08C supports colour mode; unread firmware
        // info (null model) never does.
        Assert.True(SettingsViewModel.EvaluateColorModeGate(BoardModel.TryParse("DB720"), "08C").Supported);
        Assert.False(SettingsViewModel.EvaluateColorModeGate(BoardModel.TryParse("PD318SD"), null).Supported);   // KEIL: 8 colours fixed
        Assert.False(SettingsViewModel.EvaluateColorModeGate(BoardModel.TryParse("DB720"), "16C").Supported);
        Assert.False(SettingsViewModel.EvaluateColorModeGate(BoardModel.TryParse("DB720"), "24C").Supported);
        Assert.False(SettingsViewModel.EvaluateColorModeGate(null, null).Supported);                              // firmware info not read

        // Auto send needs a real selection (-1 after a board settings reset) and no suppression
        // while a read-back is shown.
        Assert.True(SettingsViewModel.ShouldAutoSendColorMode(2, suppressed: false));
        Assert.False(SettingsViewModel.ShouldAutoSendColorMode(2, suppressed: true));    // a read-back being shown
        Assert.False(SettingsViewModel.ShouldAutoSendColorMode(-1, suppressed: false));  // board settings reset

        // 16-bit warning only for the board the build limit was read from, and only when that limit is not 16C
        Assert.True(SettingsViewModel.ShouldWarn16CBuildMismatch(2, TextImageColorFormat.Rgb332, "A", "A"));
        Assert.False(SettingsViewModel.ShouldWarn16CBuildMismatch(2, TextImageColorFormat.Rgb332, "A", "B"));
        Assert.False(SettingsViewModel.ShouldWarn16CBuildMismatch(2, TextImageColorFormat.S565_16, "A", "A"));
        Assert.False(SettingsViewModel.ShouldWarn16CBuildMismatch(1, TextImageColorFormat.Rgb332, "A", "A"));
    }

    /// <summary>
    /// The H3 read accepts depth as a JSON string or number, or as a bare digit. A dash, the digit
    /// 7 or another message type fails.
    /// </summary>
    [Theory]
    [InlineData("H3", """{"depth":"2"}""", 2)]
    [InlineData("H3", """{"depth":1}""", 1)]
    [InlineData("H3", "0", 0)]                       // older firmware: bare digit
    [InlineData("H3", """{"depth":"-"}""", -1)]      // refused is not ASCII(0)
    [InlineData("H3", "7", -1)]
    [InlineData("P0", "1", -1)]
    public void ColourModeReadBack(string msgType, string body, int expected)
    {
        // On failure the out value must be -1, not 0, so a refused read cannot pass for mode 0.
        Assert.Equal(expected >= 0, SettingsViewModel.TryParseColorModeRead(Reply(msgType, body), out int mode));
        Assert.Equal(expected, mode);
    }

    [Fact]
    public void ColourModeWriteOutcome()
    {
        Assert.Equal(ColorModeWriteOutcome.Success, SettingsViewModel.ClassifyColorModeWriteOutcome(Reply("H3", "0"), null));
        Assert.Equal(ColorModeWriteOutcome.ExplicitFailure, SettingsViewModel.ClassifyColorModeWriteOutcome(Reply("H3", "F1"), null));
        Assert.Equal(ColorModeWriteOutcome.SentUnconfirmed, SettingsViewModel.ClassifyColorModeWriteOutcome(Reply("H3", "", network: true), null));
        // No reply with the no-response error counts as sent but unconfirmed, while any other
        // error text is a transport failure.
        Assert.Equal(ColorModeWriteOutcome.SentUnconfirmed, SettingsViewModel.ClassifyColorModeWriteOutcome(null, MessageService.NoResponseError));  // board restarting
        Assert.Equal(ColorModeWriteOutcome.TransportFailure, SettingsViewModel.ClassifyColorModeWriteOutcome(null, "포트 열기 실패"));
        // The unlock is disarmed after an unconfirmed write but kept after an explicit failure.
        Assert.True(SettingsViewModel.ShouldDisarmR2UnlockAfterColorModeWrite(ColorModeWriteOutcome.SentUnconfirmed));
        Assert.False(SettingsViewModel.ShouldDisarmR2UnlockAfterColorModeWrite(ColorModeWriteOutcome.ExplicitFailure));
    }
}
