/*
 * Exercises the schedule list's editing commands on a ScheduleViewModel resolved from a BoardHost.
 * Each test starts from three entries, A, B and C, built in the constructor. Order reads the list
 * back as one string of texts, and Numbered checks that Index still runs 1..Count, so every edit
 * is judged by both. The last test builds a MainViewModel without running its constructor and
 * fills its private fields by reflection. It then sends a text entry and an image entry to the
 * connected board and compares what arrives.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Tests.ViewModels;

// 입력 탭의 표시목록 편집 (ScheduleViewModel, taken from the graph as MainViewModel gets it).
public sealed class ScheduleEntryTests : IDisposable
{
    private readonly BoardHost _host = new();
    private readonly ScheduleViewModel _vm;

    public ScheduleEntryTests()
    {
        // Entries[0] exists before any add. Each AddEntryCommand appends an entry and selects it,
        // so after the constructor the selection is index 2.
        _vm = _host.Get<ScheduleViewModel>();
        _vm.Entries[0].Text = "A";
        _vm.AddEntryCommand.Execute(null);
        _vm.Entries[1].Text = "B";
        _vm.AddEntryCommand.Execute(null);
        _vm.Entries[2].Text = "C";
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Joining the texts gives "ABC" after construction, or "ACB" once C has moved up.
    /// </summary>
    private string Order => string.Concat(_vm.Entries.Select(e => e.Text));
    /// <summary>
    /// True only when the Index values read 1, 2, 3… in list order, so it shows that a move or
    /// removal renumbered the list.
    /// </summary>
    private bool Numbered => _vm.Entries.Select(e => e.Index).SequenceEqual(Enumerable.Range(1, _vm.Entries.Count));

    [Fact]
    public void AddAppendsAnEnabledNumberedEntryAndSelectsIt()
    {
        // The constructor's adds alone must leave C selected at 2, enabled, and the model flagged
        // as modified.
        Assert.Equal(("ABC", 2, true, true), (Order, _vm.SelectedIndex, _vm.Entries[2].Enabled, _vm.Modified));
        Assert.True(Numbered);
    }

    [Fact]
    public void MoveSwapsWithTheNeighbourRenumbersAndFollowsTheSelection()
    {
        _vm.MoveUpCommand.Execute(null);                     // C up
        Assert.Equal(("ACB", 1), (Order, _vm.SelectedIndex));
        _vm.SelectedIndex = 0;
        // From "ACB" with A selected, MoveUp has no upper neighbour; the MoveDown after it swaps A
        // with C, giving "CAB", and the selection follows A to 1.
        _vm.MoveUpCommand.Execute(null);                     // already first: nothing
        _vm.MoveDownCommand.Execute(null);                   // A down
        Assert.Equal(("CAB", 1), (Order, _vm.SelectedIndex));
        _vm.SelectedIndex = 2;
        _vm.MoveDownCommand.Execute(null);                   // already last: nothing
        Assert.Equal(("CAB", 2), (Order, _vm.SelectedIndex));
        Assert.True(Numbered);
    }

    [Fact]
    public void DuplicateInsertsAnIndependentCopyAfterTheSelection()
    {
        _vm.SelectedIndex = 0;
        // Colour, speed and marker page are set on the source so that the copy can be checked
        // field by field.
        _vm.Entries[0].Blocks = [new EditorTextBlock { Text = "A", ColorIndex = 3 }];
        _vm.Entries[0].Speed = 9;
        _vm.Entries[0].MarkerPageNumber = 3;

        _vm.DuplicateEntryCommand.Execute(null);

        Assert.Equal(("AABC", 1), (Order, _vm.SelectedIndex));
        Assert.True(Numbered);
        var (src, copy) = (_vm.Entries[0], _vm.Entries[1]);
        Assert.Equal((9, 3, 3), (copy.Speed, copy.Blocks[0].ColorIndex, copy.MarkerPageNumber));
        copy.Blocks[0].Text = "changed";
        Assert.Equal("A", src.Blocks[0].Text);                // blocks are cloned, not shared
    }

    [Fact]
    public void RemoveClearsAnEntryWithContentAndDeletesAnEmptyOne()
    {
        _vm.SelectedIndex = 1;
        _vm.RemoveEntryCommand.Execute(null);                // B has text: kept as an empty, disabled slot
        // The count stays 3 and Order reads "AC", because the cleared slot adds an empty string.
        Assert.Equal((3, "AC", false), (_vm.Entries.Count, Order, _vm.Entries[1].Enabled));

        _vm.RemoveEntryCommand.Execute(null);                // now empty: removed, the rest renumbered
        // After the delete, A and C remain and the selection stays at 1, which is now C.
        Assert.Equal(("AC", 1), (Order, _vm.SelectedIndex));
        Assert.True(Numbered);
    }

    // 선택 항목 전송 (MainViewModel.SendSelected): a text entry goes as display-message sections, an image entry
    // (its one block empty) as the raw blocks of its DAT file. MainViewModel's constructor starts a DispatcherTimer (WPF),
    // so it is given the graph's services field by field.
    [Fact]
    public async Task SendSelectedSendsTextAsSectionsAndAnImageAsItsDatBlocks()
    {
        Assert.True((await _host.ConnectAsync()).IsSuccess);
        // No constructor runs here and every field starts null, so each service SendSelected uses
        // is set below; the last name is the ScheduleVm auto-property's backing field.
        var main = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        foreach (var (field, value) in new (string, object)[]
        {
            ("_settingService", _host.Get<SettingService>()), ("_messageService", _host.Get<MessageService>()),
            ("_logService", _host.Get<LogService>()), ("_datFileService", _host.Get<DatFileService>()),
            ("_blockTransferService", _host.Get<BlockTransferService>()), ("<ScheduleVm>k__BackingField", _vm),
        })
            typeof(MainViewModel).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, value);
        // A 32×16 image with all three RGB channels at 200 (32*16*3 = 1536 bytes) is saved as a
        // DAT file under the host directory, and the entry refers to it by the returned name.
        var image = new DatFileService(Path.Combine(_host.Dir, "img")).SaveFromRgb888(Enumerable.Repeat((byte)200, 32 * 16 * 3).ToArray(), 1, 32, 16, 0);
        _vm.Entries[0].Blocks = [new EditorTextBlock { Text = "글자" }];
        _vm.Entries[1].FileName = image;

        _vm.SelectedIndex = 0;
        await main.SendSelectedCommand.ExecuteAsync(null);
        _vm.SelectedIndex = 1;
        await main.SendSelectedCommand.ExecuteAsync(null);

        Assert.Equal("글자", _host.Board.Snapshot().Sections[0].Run.Text);
        // Only packets with command byte 0x90 are kept, and each one's first four data bytes are
        // dropped before joining, so the comparison is against the DAT file's pixel data in order.
        var blocks = _host.Board.Link.Transfer.Received.Where(r => r.Cmd == 0x90).ToList();
        Assert.Equal(_host.Get<DatFileService>().LoadByName(image)!.Value.PixelData, blocks.SelectMany(r => r.Data[4..]));
    }
}
