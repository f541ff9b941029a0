/*
 * Drives Dcv2ViewModel against a BoardHost's simulated board; TcpIp is set to the board's HTTP
 * host before the view model is resolved. Media are uploaded with Dcv2ContentService and the list
 * refreshed, then the playlist is edited, sent and read back with InitializeAsync. Other tests
 * cover the upload command and its refusal of a 4:2:2 video, and moves at the list ends. They also
 * cover play and stop over a TCP connection and invalid durations that send nothing.
 */
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Tests.ViewModels;

// DCV2 모니터링 창: the playlist is built from the board's media, reordered, sent, and read back in the same order.
public sealed class Dcv2PlaylistTests : IDisposable
{
    private readonly BoardHost _host = new();
    private readonly Dcv2ViewModel _vm;

    public Dcv2PlaylistTests()
    {
        // The view model is resolved after this update, so it sees the board's HTTP host in TcpIp.
        _host.Get<SettingService>().Update(s => s with { TcpIp = _host.Board.HttpHost });
        _vm = _host.Get<Dcv2ViewModel>();
    }

    public void Dispose() => _host.Dispose();

    private async Task UploadAsync(params string[] names)
    {
        foreach (var name in names)
        {
            var path = Path.Combine(_host.Dir, name + ".gif");
            // Each file is the GIF89a header followed by its name's bytes, so the uploads differ
            // in content.
            File.WriteAllBytes(path, [.. "GIF89a"u8, .. System.Text.Encoding.ASCII.GetBytes(name)]);
            Assert.True((await _host.Get<Dcv2ContentService>().UploadFileAsync(_host.Board.HttpHost, path, "image/gif")).IsSuccess);
        }
        // Items shows the uploads only after this refresh.
        await _vm.RefreshCommand.ExecuteAsync(null);
    }

    private void Add(string name)
    {
        // Single fails if two items share a name, so each name is uploaded once.
        _vm.SelectedItem = _vm.Items.Single(i => i.Name == name);
        _vm.AddToPlaylistCommand.Execute(null);
    }

    private void Select(string name) => _vm.SelectedPlaylistItem = _vm.Playlist.Single(p => p.Name == name);
    private string Order => string.Join(",", _vm.Playlist.Select(p => p.Name));

    [Fact]
    public async Task PlaylistIsSentInTheEditedOrderAndReadBack()
    {
        await UploadAsync("a", "b", "c");
        Add("a"); Add("b"); Add("c");
        Select("c");
        // From a,b,c, moving c up gives a,c,b. Only c's duration is changed, so the others keep
        // the 10 the read-back shows.
        _vm.MovePlaylistUpCommand.Execute(null);
        _vm.Playlist.Single(p => p.Name == "c").DurationText = "5";

        await _vm.SendScheduleCommand.ExecuteAsync(null);
        Assert.StartsWith("목록 전송 완료 — 3개", _vm.StatusText);

        // The local list is cleared first, so the order asserted next can only come from the
        // board.
        _vm.Playlist.Clear();
        await _vm.InitializeAsync();                              // what the window does when it opens
        Assert.Equal("a,c,b", Order);
        Assert.Equal(["10", "5", "10"], _vm.Playlist.Select(p => p.DurationText));
    }

    [Fact]
    public async Task UploadSendsTheChosenFileAndRefusesA422Video()
    {
        var gif = Path.Combine(_host.Dir, "logo.gif");
        File.WriteAllBytes(gif, [.. "GIF89a"u8, 1, 2, 3]);
        _vm.SelectedFilePath = gif;
        await _vm.UploadCommand.ExecuteAsync(null);
        Assert.Equal("전송 완료", _vm.StatusText);
        Assert.Contains(_vm.Items, i => i.Name == "logo");

        // luma sampling 2×1 (4:2:2): the board plays 4:2:0 only, so nothing is sent.
        var video = Path.Combine(_host.Dir, "clip.mjpeg");
        File.WriteAllBytes(video, DibdProtocol.Dcv2.Tests.TestJpeg.Frame(0x21));
        _vm.SelectedFilePath = video;
        await _vm.UploadCommand.ExecuteAsync(null);
        Assert.Contains("4:2:0", _vm.StatusText);
        Assert.DoesNotContain(_vm.Items, i => i.Name == "clip");
    }

    [Fact]
    public async Task MovesStopAtTheEndsAndAddNeedsASelection()
    {
        await UploadAsync("a", "b");
        // With no item selected, the command adds nothing and shows exactly one Info toast.
        _vm.AddToPlaylistCommand.Execute(null);                  // nothing selected
        Assert.Empty(_vm.Playlist);
        Assert.Equal(ToastType.Info, _host.Dialogs.Toasts.Single().Type);

        Add("a"); Add("b"); Add("a");                             // the same media may play twice
        Select("b");
        // From a,b,a, moving b down gives a,a,b; the moves at the last and first positions leave
        // it unchanged.
        _vm.MovePlaylistDownCommand.Execute(null);
        _vm.SelectedPlaylistItem = _vm.Playlist[^1];
        _vm.MovePlaylistDownCommand.Execute(null);                // last: stays
        _vm.SelectedPlaylistItem = _vm.Playlist[0];
        _vm.MovePlaylistUpCommand.Execute(null);                  // first: stays
        Assert.Equal("a,a,b", Order);
    }

    // 재생 / 중지 (V3 / V4 over TCP): a media id the board no longer holds is refused; a held one plays until stopped.
    [Fact]
    public async Task PlaysOnlyMediaTheBoardHoldsUntilStopped()
    {
        await UploadAsync("a", "b");
        Assert.True((await _host.ConnectAsync(s => s with { TcpIp = "127.0.0.1" })).IsSuccess);
        _host.Get<SettingService>().Update(s => s with { TcpIp = _host.Board.HttpHost });
        var b = _vm.Items.Single(i => i.Name == "b");
        // Items is not refreshed, so b still appears in the list.
        Assert.True((await _host.Get<Dcv2ContentService>().DeleteAsync(_host.Board.HttpHost, b.Id)).IsSuccess);   // deleted elsewhere; the list still shows it

        _vm.SelectedItem = b;
        await _vm.PlayCommand.ExecuteAsync(null);
        // A refused play leaves PlayingText empty and reports the refusal through a toast.
        Assert.Equal(("", "전광판이 재생 요청을 거부했습니다."), (_vm.PlayingText, _host.Dialogs.Toasts[^1].Message));

        _vm.SelectedItem = _vm.Items.Single(i => i.Name == "a");
        await _vm.PlayCommand.ExecuteAsync(null);
        // The board's state records the played id, and stop clears it to null.
        Assert.Equal(("재생 중: a", _vm.SelectedItem.Id), (_vm.PlayingText, _host.Board.State.PlayingId));

        await _vm.StopCommand.ExecuteAsync(null);
        Assert.Equal(("", null), (_vm.PlayingText, _host.Board.State.PlayingId));
    }

    [Theory]
    [InlineData("0")]
    [InlineData("3601")]
    [InlineData("1.5")]
    public async Task AnInvalidDurationSendsNothing(string duration)
    {
        await UploadAsync("a");
        Add("a"); Add("a");
        // Only the second entry is invalid, so an invalid entry anywhere in the list must block
        // the send.
        _vm.Playlist[1].DurationText = duration;

        await _vm.SendScheduleCommand.ExecuteAsync(null);

        Assert.Contains("표시시간", _vm.StatusText);
        // A null schedule counts as empty, so nothing may have reached the board.
        Assert.Empty((await _host.Get<Dcv2ContentService>().GetScheduleAsync(_host.Board.HttpHost)).Value?.Items ?? []);
    }
}
