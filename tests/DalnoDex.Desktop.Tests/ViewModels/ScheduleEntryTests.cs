using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Tests.ViewModels;

// 입력 탭의 표시목록 편집 (ScheduleViewModel, taken from the graph as MainViewModel gets it).
public sealed class ScheduleEntryTests : IDisposable
{
    private readonly BoardHost _host = new();
    private readonly ScheduleViewModel _vm;

    public ScheduleEntryTests()
    {
        _vm = _host.Get<ScheduleViewModel>();
        _vm.Entries[0].Text = "A";
        _vm.AddEntryCommand.Execute(null);
        _vm.Entries[1].Text = "B";
        _vm.AddEntryCommand.Execute(null);
        _vm.Entries[2].Text = "C";
    }

    public void Dispose() => _host.Dispose();

    private string Order => string.Concat(_vm.Entries.Select(e => e.Text));
    private bool Numbered => _vm.Entries.Select(e => e.Index).SequenceEqual(Enumerable.Range(1, _vm.Entries.Count));

    [Fact]
    public void AddAppendsAnEnabledNumberedEntryAndSelectsIt()
    {
        Assert.Equal(("ABC", 2, true, true), (Order, _vm.SelectedIndex, _vm.Entries[2].Enabled, _vm.Modified));
        Assert.True(Numbered);
    }

    [Fact]
    public void MoveSwapsWithTheNeighbourRenumbersAndFollowsTheSelection()
    {
        _vm.MoveUpCommand.Execute(null);                     // C up
        Assert.Equal(("ACB", 1), (Order, _vm.SelectedIndex));
        _vm.SelectedIndex = 0;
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
        _vm.Entries[0].Blocks = [new EditorTextBlock { Text = "A", ColorIndex = 3 }];
        _vm.Entries[0].Speed = 9;

        _vm.DuplicateEntryCommand.Execute(null);

        Assert.Equal(("AABC", 1), (Order, _vm.SelectedIndex));
        Assert.True(Numbered);
        var (src, copy) = (_vm.Entries[0], _vm.Entries[1]);
        Assert.Equal((9, 3), (copy.Speed, copy.Blocks[0].ColorIndex));
        copy.Blocks[0].Text = "changed";
        Assert.Equal("A", src.Blocks[0].Text);                // blocks are cloned, not shared
    }

    [Fact]
    public void RemoveClearsAnEntryWithContentAndDeletesAnEmptyOne()
    {
        _vm.SelectedIndex = 1;
        _vm.RemoveEntryCommand.Execute(null);                // B has text: kept as an empty, disabled slot
        Assert.Equal((3, "AC", false), (_vm.Entries.Count, Order, _vm.Entries[1].Enabled));

        _vm.RemoveEntryCommand.Execute(null);                // now empty: removed, the rest renumbered
        Assert.Equal(("AC", 1), (Order, _vm.SelectedIndex));
        Assert.True(Numbered);
    }
}
