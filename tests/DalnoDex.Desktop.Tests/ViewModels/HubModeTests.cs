/*
 * Tests HubModeViewModel against a BoardHost board and its static classifiers against hand-built
 * H8 replies. The read command fills the saved, applied and selected modes. A write goes through
 * MessageService directly, is classified with ClassifyHubModeWrite, and is read again to see both
 * values change. Older firmware answering F3 or F reads as unsupported, and a write without a
 * reply is unconfirmed only when the error is the no-response error.
 */
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Tests.ViewModels;

public sealed class HubModeTests
{
    /// <summary>
    /// Unlike a serial reply, these default to the H8 type over a network link, where an empty body
    /// is not an ACK.
    /// </summary>
    private static AsciiCategoryResult Reply(string body, string msgType = "H8", bool network = true) =>
        new(new AsciiParsedResponse(msgType, body, ""), network);

    // 「읽기」, then the mode the apply writes (the view model's own H8 write and classification; its confirm step ends in a
    // WPF toast), then 「읽기」 again: the board reports what was saved and now runs.
    [Fact]
    public async Task ReadApplyAndReadBack()
    {
        using var host = new BoardHost();
        Assert.True((await host.ConnectAsync()).IsSuccess);
        var vm = new HubModeViewModel(host.Get<MessageService>(), host.Get<LogService>());

        await vm.ReadCommand.ExecuteAsync(null);
        // A fresh board reports 0 for both values, and the view model then selects DirectMode.
        Assert.Equal((0, 0, HubModeViewModel.DirectMode), (vm.SavedMode, vm.AppliedMode, vm.SelectedMode));

        // The mode is sent as the text of its number.
        var write = await host.Get<MessageService>().SendAsciiCategoryAsync("H8", HubModeViewModel.HubMode.ToString(), acceptAck: true);
        Assert.Equal(HubModeWriteOutcome.Success, HubModeViewModel.ClassifyHubModeWrite(write.Value!, write.Error));
        await vm.ReadCommand.ExecuteAsync(null);

        // After the write, the board reports the hub mode as both saved and applied, and the
        // selection follows.
        Assert.Equal((1, 1, HubModeViewModel.HubMode), (vm.SavedMode, vm.AppliedMode, vm.SelectedMode));
        Assert.Equal(HubModeViewModel.ModeLabel(HubModeViewModel.HubMode), vm.BoardValueText);
    }

    // 「읽기」 on an older firmware, which does not know H8 (F3): an answer, not a failure.
    [Fact]
    public async Task ReadFromABoardWithoutHubModeShowsUnsupported()
    {
        using var host = new BoardHost();
        // With the legacy firmware line, the read ends as unsupported rather than failed, and
        // applying is disabled.
        host.Board.State.FirmwareInfoLine = DalnoDex.Stubs.BoardState.LegacyFirmwareLine;
        Assert.True((await host.ConnectAsync()).IsSuccess);
        var vm = new HubModeViewModel(host.Get<MessageService>(), host.Get<LogService>());

        await vm.ReadCommand.ExecuteAsync(null);

        Assert.Equal((false, "미지원", "이 전광판은 허브 모드를 지원하지 않습니다."), (vm.IsSupported, vm.BoardValueText, vm.StatusText));
        Assert.False(vm.CanApply);
    }

    /// <summary>
    /// The first row has a comma before the JSON and still succeeds. A non-numeric applied value
    /// becomes null, but saved is required. F3 and a bare F mean not supported, F1 is another
    /// error, and a reply of another type is unknown.
    /// </summary>
    [Theory]
    [InlineData(""",{"saved":1,"applied":0}""", "H8", HubModeReadOutcome.Success, 1, 0)]
    [InlineData("""{"saved":0,"applied":"x"}""", "H8", HubModeReadOutcome.Success, 0, null)]   // applied optional
    [InlineData("""{"applied":1}""", "H8", HubModeReadOutcome.NoResponseOrUnknown, null, null)] // saved required
    [InlineData("F3", "H8", HubModeReadOutcome.NotSupported, null, null)]
    [InlineData("F", "H8", HubModeReadOutcome.NotSupported, null, null)]                        // old firmware
    [InlineData("F1", "H8", HubModeReadOutcome.OtherError, null, null)]
    [InlineData("""{"saved":1}""", "M9", HubModeReadOutcome.NoResponseOrUnknown, null, null)]   // someone else's reply
    public void ReadReplyClassification(string body, string msgType, HubModeReadOutcome expected, int? saved, int? applied)
    {
        // Both out values are null on every row that is not a success.
        Assert.Equal(expected, HubModeViewModel.ClassifyHubModeRead(Reply(body, msgType), out var s, out var a));
        Assert.Equal((saved, applied), (s, a));
    }

    /// <summary>
    /// An empty body is an ACK over serial but only unconfirmed over a network link. F3 means not
    /// supported, and F1 is an explicit failure.
    /// </summary>
    [Theory]
    [InlineData("F3", true, HubModeWriteOutcome.NotSupported)]
    [InlineData("""{"saved":1,"applied":0}""", true, HubModeWriteOutcome.Success)]
    [InlineData("\u0011", true, HubModeWriteOutcome.Success)]          // ACK
    [InlineData("", false, HubModeWriteOutcome.Success)]               // serial: empty reply is the ACK
    [InlineData("", true, HubModeWriteOutcome.SentUnconfirmed)]        // network: empty proves nothing (board rebooting)
    [InlineData("F1", true, HubModeWriteOutcome.ExplicitFailure)]
    public void WriteReplyClassification(string body, bool network, HubModeWriteOutcome expected) =>
        Assert.Equal(expected, HubModeViewModel.ClassifyHubModeWrite(Reply(body, network: network), null));

    [Fact]
    public void WriteWithoutReplyIsUnconfirmedOnlyWhenTheCommandLeft()
    {
        // The no-response error still matches with a suffix added after it.
        Assert.Equal(HubModeWriteOutcome.SentUnconfirmed,
            HubModeViewModel.ClassifyHubModeWrite(null!, MessageService.NoResponseError + " (3초)"));
        Assert.Equal(HubModeWriteOutcome.TransportFailure, HubModeViewModel.ClassifyHubModeWrite(null!, "연결되지 않음"));
        // A reply of another message type also counts as sent but unconfirmed.
        Assert.Equal(HubModeWriteOutcome.SentUnconfirmed, HubModeViewModel.ClassifyHubModeWrite(Reply("", "M9"), null));
        Assert.Equal(HubModeReadOutcome.NoResponseOrUnknown, HubModeViewModel.ClassifyHubModeRead(null!, out _, out _));
        // Applied is confirmed only when both values are known and equal.
        Assert.True(HubModeViewModel.IsAppliedConfirmed(1, 1) && !HubModeViewModel.IsAppliedConfirmed(0, 1)
            && !HubModeViewModel.IsAppliedConfirmed(null, 0));
    }
}
