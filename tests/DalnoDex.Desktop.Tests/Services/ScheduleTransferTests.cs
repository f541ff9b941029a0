using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>
/// The whole schedule to the board through a transfer session (ScheduleTransferService.SendAllAsync).
/// Compiled once ScheduleTransferService leaves group 2 (see the test project file).
/// </summary>
public sealed class ScheduleTransferTests : IDisposable
{
    private readonly BoardHost _b = new(responseLatencyMs: 1500);
    public void Dispose() => _b.Dispose();

    /// <summary>
    /// Two 64×32 DAT images made from 6144 bytes of RGB888 each, filled with grey levels 20 and 60
    /// so the two files differ.
    /// </summary>
    private List<ScheduleEntryItem> TwoImages()
    {
        var dat = new DatFileService(Path.Combine(_b.Dir, "img"));
        return Enumerable.Range(0, 2).Select(i => new ScheduleEntryItem
        {
            Index = i,
            Enabled = true,
            FileName = dat.SaveFromRgb888(Enumerable.Repeat((byte)(40 * i + 20), 64 * 32 * 3).ToArray(), i, 64, 32, 0),
        }).ToList();
    }

    [Fact]
    public async Task WholeScheduleArrivesInOrder()
    {
        var entries = TwoImages();
        var progress = new List<double>();

        var ok = await _b.Get<ScheduleTransferService>().SendAllAsync(entries, (p, _) => progress.Add(p));

        Assert.True(ok, _b.Get<ScheduleTransferService>().LastFailureReason);
        var got = _b.Board.Link.Transfer.Received;
        // display setup, STOP, schedule list, 3+3 image blocks, START
        Assert.Equal(new byte[] { 0x40, 0x4A, 0x99, 0x9A, 0x9A, 0x9A, 0x9A, 0x9A, 0x9A, 0x4A }, got.Select(r => r.Cmd));
        // STOP carries 0x02 as its first data byte and START carries 0x01.
        Assert.Equal((0x02, 0x01), (got[1].Data[0], got[^1].Data[0]));
        Assert.Equal(2, got[2].Data[2 + 9]);                                     // schedule header: two DAT entries
        for (int f = 0; f < 2; f++)
        {
            var blocks = got.Skip(3 + 3 * f).Take(3).ToList();
            // The first block of a file carries its body from byte 79 and later blocks from byte
            // 9. Taking only the file's length drops the padding of the last block.
            var body = blocks.SelectMany((r, bi) => r.Data[(bi == 0 ? 79 : 9)..]).Take((int)new FileInfo(entries[f].FileName).Length);
            Assert.Equal(File.ReadAllBytes(entries[f].FileName), body);
            Assert.Equal(f, blocks[0].Data[8]);                                  // file sequence number
        }
        Assert.Equal(1.0, progress[^1]);
    }

    // The send-all's session disconnects at its end; a command on the link the user had connected still goes through.
    [Fact]
    public async Task ACommandAfterSendAllGoesThroughTheConnectedLink()
    {
        Assert.True((await _b.ConnectAsync()).IsSuccess);
        // The link is connected first, so the send-all session runs over an existing connection
        // and must leave it usable.
        Assert.True(await _b.Get<ScheduleTransferService>().SendAllAsync(TwoImages()));

        var echo = "0123456789"u8.ToArray();
        var resp = await _b.Get<MessageService>().SendHexAsync(HexCommand.ConnectTest, echo);

        Assert.True(resp.IsSuccess, resp.Error);
        Assert.Equal(echo, resp.Value!.Data);
    }

    [Theory]
    [InlineData(0x9A, 0x40, false)]   // out of range: the send stops there, no START
    [InlineData(0x99, 0x10, true)]    // unknown command: only that one is skipped
    public async Task RefusalStopsOrSkipsAsTheStatusSays(byte cmd, byte status, bool completes)
    {
        _b.Board.Link.Transfer.RefuseNext = (cmd, status);
        var sts = _b.Get<ScheduleTransferService>();

        var ok = await sts.SendAllAsync(TwoImages());

        Assert.Equal(completes, ok);
        var last = _b.Board.Link.Transfer.Received[^1];
        // On a stop, the last command received is the refused one, so no START follows it.
        Assert.Equal(completes ? (0x4A, 0x01) : (cmd, last.Data[0]), (last.Cmd, last.Data[0]));
        if (!completes) Assert.Contains("허용 범위", sts.LastFailureReason);
    }
}
