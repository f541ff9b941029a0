using DalnoDex.Desktop.Services;
using DibdProtocol.Dcv2;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>Raw block data, and DCV2 content through Dcv2ContentService with the registered client.</summary>
public sealed class BlockAndContentTests : IDisposable
{
    private readonly BoardHost _b = new(responseLatencyMs: 1500);
    public void Dispose() => _b.Dispose();

    [Fact]
    public async Task RawDataGoesInNumberedBlocks()
    {
        Assert.True((await _b.ConnectAsync()).IsSuccess);
        // The cast wraps the index, so the 2500 bytes repeat 0..255 and a lost or reordered block
        // changes the joined payload checked below.
        var data = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();

        await _b.Get<BlockTransferService>().SendRawDataAsync(data, 1, 64, 32);

        var blocks = _b.Board.Link.Transfer.Received;
        Assert.All(blocks, r => Assert.Equal(0x90, r.Cmd));
        // Each frame starts with four header bytes: the first is 3 in every frame, matching the
        // three blocks, and the third counts 0, 1, 2.
        Assert.Equal(new[] { "3,0,0,0", "3,0,1,0", "3,0,2,0" }, blocks.Select(r => string.Join(",", r.Data[..4])));
        Assert.Equal(data, blocks.SelectMany(r => r.Data[4..]));
    }

    [Fact]
    public async Task RefusedBlockStopsTheRest()
    {
        Assert.True((await _b.ConnectAsync()).IsSuccess);
        _b.Board.Link.Transfer.RefuseNext = (0x90, 0x40);

        await _b.Get<BlockTransferService>().SendRawDataAsync(new byte[3000], 1, 64, 32);

        Assert.Single(_b.Board.Link.Transfer.Received);
        Assert.Contains(_b.Get<LogService>().Logs, l => l.Level == Helpers.LogLevel.Error && l.Message.StartsWith("블록 1/3 전송 실패"));
    }

    [Fact]
    public async Task ContentUploadedListedAndPlaylistApplied()
    {
        var content = _b.Get<Dcv2ContentService>();
        var host = _b.Board.HttpHost;
        var path = Path.Combine(_b.Dir, "간판.jpg");
        File.WriteAllBytes(path, DibdProtocol.Dcv2.Tests.TestJpeg.Frame(0x22));

        Assert.True(await content.ProbeSupportedAsync(host));
        var up = await content.UploadFileAsync(host, path, "image/jpeg");
        var again = await content.UploadFileAsync(host, path, "image/jpeg");
        var list = await content.GetListAsync(host);
        var applied = await content.SendScheduleAsync(host, [new Dcv2ScheduleItem(up.Value!.Id, 8000)]);
        var schedule = await content.GetScheduleAsync(host);

        Assert.True(up.IsSuccess, up.Error);
        Assert.True(again.Value!.Skipped);                                     // same bytes: verify finds it, nothing sent
        // The listed name is the file name without its .jpg extension.
        Assert.Equal(("간판", up.Value.Id), (Assert.Single(list.Value!).Name, list.Value![0].Id));
        Assert.True(applied.IsSuccess, applied.Error);
        Assert.Equal([new Dcv2ScheduleItem(up.Value.Id, 8000)], schedule.Value!.Items);
    }
}
