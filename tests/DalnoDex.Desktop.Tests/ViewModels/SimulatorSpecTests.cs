using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using FontGroup = DibdProtocol.Model.FontGroup;
using NorbeVik.Core;

namespace DalnoDex.Desktop.Tests.ViewModels;

// 시뮬레이터 탭: a section's settings → DisplayMessageSpec → the HEX payload / ASCII attributes the board parses.
// SimulatorViewModel starts a DispatcherTimer, so the rules are taken through its static SlotToDisplayMessageSpec,
// the slot form of ToDisplayMessageSpec that page sections and schedule transfer use.
public sealed class SimulatorSpecTests
{
    /// <summary>
    /// Geometry is fixed at x 16–96 px and y 4–32 px, with a 16 px font and speed "20". The header
    /// test below checks the codes these become.
    /// </summary>
    private static SimulatorViewModel.SlotSettings Slot(string text = "12ab가나다", string repeat = "On", int method = 0,
        int group = 0, string enter = "move", string enterDir = "left", string exit = "noEffect", string exitDir = "",
        string hold = "4sec", string bg = "notUsed", string colors = "1234567") =>
        new(repeat, method, 0, "16", group, enter, enterDir, exit, exitDir, "20", hold,
            "16", "96", "4", "32", bg, 1, 0, colors, "0", text);

    // A realtime message sent from the simulator lands in the board's section as set (ASCII; the HEX 0x94 send is MessagingJobTests').
    [Fact]
    public async Task SentSectionIsWhatTheBoardShows()
    {
        using var host = new BoardHost();
        Assert.True((await host.ConnectAsync()).IsSuccess);
        // The arguments 0 and 1 give message type 0 and section 1, which is the section read back
        // below.
        var spec = SimulatorViewModel.SlotToDisplayMessageSpec(Slot(), 0, 1);
        var msg = host.Get<MessageService>();

        Assert.True((await msg.SendAsciiAsync("0", AttributeCodeBuilder.Build(spec))).IsSuccess);

        var shown = host.Board.Snapshot().Sections[1];
        Assert.Equal(spec.Header, shown.Header);
        Assert.Equal(("12ab가나다", spec.FontGroup), (shown.Run.Text, shown.FontGroup));
        // The key "1234567" gives one color per character of the seven-character text.
        Assert.Equal([1, 2, 3, 4, 5, 6, 7], shown.Run.CharColors!.Value.Colors);
    }

    [Theory]
    [InlineData("On", 0, "move", "left", "4sec", 99, 1, 6, 8)]
    [InlineData("Off", 1, "staticEffect", "darken", "7.5sec", 0, 0, 3, 15)]
    [InlineData("5", 0, "rotateEffect", "clockwise1", "2min", 5, 1, 40, 90)]
    [InlineData("x", 0, "textFlash", "allSimultaneous", "?", 99, 1, 55, 4)]      // unknown keys: endless, 2 s code
    [InlineData("On", 0, "move", "nowhere", "0sec", 99, 1, 122, 0)]            // no such direction
    public void SettingsKeysBecomeHeaderBytes(string repeat, int method, string enter, string dir, string hold,
        int countdown, int apply, int enterByte, int holdByte)
    {
        var h = SimulatorViewModel.SlotToDisplayMessageSpec(Slot(repeat: repeat, method: method, enter: enter, enterDir: dir, hold: hold), 3, 2).Header;

        // Countdown 99 is endless, "Off" gives 0, and "5" gives 5. Method 0 gives apply 1 and
        // method 1 gives 0. noEffect on exit gives 0.
        Assert.Equal((3, 2, countdown, apply, enterByte, 0, holdByte), (h.MessageType, h.Section, (int)h.Countdown, (int)h.ApplyDisplay,
            (int)h.EnterEffect, (int)h.ExitEffect, (int)h.EffectTime));
        Assert.Equal((4, 1, 24, 8, 3, 20), (h.StartX, h.StartY, h.EndX, h.EndY, h.FontLevel, h.EnterSpeed)); // px / 4; 16 px → code 3
    }

    [Theory]
    [InlineData(0, FontGroup.Group0)]
    [InlineData(1, FontGroup.Group1)]
    [InlineData(3, FontGroup.Group3)]
    [InlineData(7, FontGroup.Group0)]
    public void FontGroupIndexAndBackgroundSurviveTheBoardParser(int index, FontGroup expected)
    {
        var spec = SimulatorViewModel.SlotToDisplayMessageSpec(Slot(group: index, bg: "12", colors: "3"), 0, 0);

        Assert.True(PacketParser.TryParseDisplayMessagePayload(MessagePayloadBuilder.Build(spec), out var parsed, out _));
        // Background "12" survives as byte 12. The single color key leaves CharColors null after
        // parsing.
        Assert.Equal((expected, (byte)12, null), (parsed.FontGroup, parsed.Header.BackgroundImage, parsed.Run.CharColors));
        Assert.Equal(ApplyStatus.Ok, new VirtualControllerCore().ApplyDisplayMessage(parsed).Status);
    }
}
