/*
 * Runs Dcv2HttpClient against a VirtualBoard on loopback with a 64 KB store. It covers upload,
 * listing with an ETag, verifying by hash, preview, stats, delete, the schedule endpoints, a
 * refused upload, an unreachable host and caller cancellation. xUnit builds a new instance per
 * test, so every test gets a fresh board and client, and Dispose stops both. Each result is read
 * through Dcv2Result: IsSuccess with a Value, an Error carrying the board's status and code, or
 * TransportFailed when no HTTP answer came.
 */
using System.Security.Cryptography;
using DalnoDex.Stubs;

namespace DibdProtocol.Dcv2.Tests;

/// <summary>The client against the stand-in board on 127.0.0.1, called the way the program's Dcv2ContentService calls it.</summary>
public sealed class Dcv2HttpClientBoardTests : IDisposable
{
    /// <summary>
    /// A small capacity keeps the storage figures simple: after one upload the stats read 64
    /// capacity, 1 used and 63 free.
    /// </summary>
    private readonly VirtualBoard _board = new(new Dcv2Endpoints(capacityKb: 64));
    private readonly Dcv2HttpClient _client = new();
    private readonly string _host;

    public Dcv2HttpClientBoardTests()
    {
        // HttpHost is read after Start, and every call below addresses that host.
        _board.Start();
        _host = _board.HttpHost;
    }

    public void Dispose()
    {
        _client.Dispose();
        _board.Dispose();
    }

    /// <summary>
    /// Keeps only the latest report, so after an upload it holds the last byte count sent.
    /// </summary>
    private sealed class LastProgress : IProgress<long>
    {
        public long Value;
        public void Report(long value) => Value = value;
    }

    /// <summary>
    /// The request's name is the file name without its extension, so "간판 1.jpg" becomes "간판 1",
    /// which the listing later shows. The MIME type defaults to JPEG, and progress is reported only
    /// when a reporter is given.
    /// </summary>
    private Task<Dcv2Result<Dcv2UploadResult>> Upload(string fileName, byte[] bytes, string? mime = "image/jpeg", IProgress<long>? progress = null)
        => _client.UploadAsync(_host, new Dcv2UploadRequest(Path.GetFileNameWithoutExtension(fileName), mime, fileName, bytes),
            progress, cancellationToken: default);

    [Fact]
    public async Task UploadListVerifyPreviewDelete()
    {
        var jpeg = TestJpeg.Frame(0x22);
        var sha = Convert.ToHexString(SHA256.HashData(jpeg)).ToLowerInvariant();
        // Before any upload, verifying the hash succeeds with a null id, so absent content is not
        // an error.
        var none = await _client.VerifyAsync(_host, sha, jpeg.LongLength);
        Assert.True(none.IsSuccess);
        Assert.Null(none.Value);

        var progress = new LastProgress();
        var up = await Upload("간판 1.jpg", jpeg, progress: progress);
        Assert.True(up.IsSuccess);
        // The returned record must carry the lowercase hex SHA-256 and the full length; only the
        // id comes from the board.
        Assert.Equal(new Dcv2UploadResult(up.Value!.Id, sha, jpeg.LongLength), up.Value);
        // The last progress report equals the whole file length.
        Assert.Equal(jpeg.LongLength, progress.Value);

        var list = await _client.ListAsync(_host, null);
        Assert.True(list.IsSuccess);
        Assert.False(list.Value!.NotModified);
        var item = Assert.Single(list.Value.Result!.Items);
        Assert.Equal((up.Value.Id, "간판 1", "image/jpeg", jpeg.LongLength), (item.Id, item.Name, item.Mime, item.Size));
        var etag = list.Value.Result.Etag;
        Assert.NotEmpty(etag);

        // Sending back the first listing's ETag while nothing has changed yields NotModified and
        // no result body.
        var again = await _client.ListAsync(_host, etag);
        Assert.True(again.IsSuccess && again.Value!.NotModified);
        Assert.Null(again.Value.Result);

        // After the upload, the same hash and length resolve to the uploaded id.
        Assert.Equal(up.Value.Id, (await _client.VerifyAsync(_host, sha, jpeg.LongLength)).Value);
        Assert.True((await _client.PreviewAsync(_host, item.Id)).IsSuccess);
        Assert.Equal(item.Id, _board.Dcv2.PreviewId);

        var stats = await _client.GetStatsAsync(_host);
        // One upload shows as capacity, 1 used and capacity minus 1 free in the raw-asset figures,
        // and no SD card is reported.
        Assert.Equal(new Dcv2StorageUsage(_board.Dcv2.CapacityKb, 1, _board.Dcv2.CapacityKb - 1), stats.Value!.RawAssets);
        Assert.Null(stats.Value.SdCard);

        Assert.True((await _client.DeleteAsync(_host, item.Id)).IsSuccess);
        // The delete changed the list, so the old ETag no longer matches and a full, now empty,
        // list comes back.
        var after = await _client.ListAsync(_host, etag);
        Assert.False(after.Value!.NotModified);
        Assert.Empty(after.Value.Result!.Items);
        // Deleting the same id again gives the board's 404 with ContentNotFound in Error.
        var gone = await _client.DeleteAsync(_host, item.Id);
        Assert.Equal((404, Dcv2Api.ContentNotFound), (gone.Error!.StatusCode, gone.Error.Code));
    }

    [Fact]
    public async Task ScheduleApplyGetAndClear()
    {
        var a = (await Upload("a.jpg", TestJpeg.Frame(0x22))).Value!.Id;
        var b = (await Upload("b.gif", "GIF89a-body"u8.ToArray(), "image/gif")).Value!.Id;
        var empty = await _client.GetScheduleAsync(_host);
        Assert.True(empty.IsSuccess);
        Assert.Empty(empty.Value!.Items);

        // b is scheduled before a, the reverse of upload order, so the read-back shows that the
        // board keeps the given order.
        Dcv2ScheduleItem[] order = [new(b, 5000), new(a, 12000)];
        var applied = await _client.PostScheduleAsync(_host, new Dcv2ScheduleRequest(order));
        Assert.True(applied.IsSuccess);
        Assert.Equal(2, applied.Value!.Applied);

        var got = await _client.GetScheduleAsync(_host);
        Assert.Equal(applied.Value.ScheduleId, got.Value!.ScheduleId);
        Assert.Equal(order, got.Value.Items);

        // An unknown id is refused and the order stays.
        var bad = await _client.PostScheduleAsync(_host, new Dcv2ScheduleRequest([new("nope", 5000)]));
        Assert.Equal(Dcv2Api.ContentNotFound, bad.Error!.Code);
        Assert.Equal(order, (await _client.GetScheduleAsync(_host)).Value!.Items);

        Assert.True((await _client.DeleteScheduleAsync(_host)).IsSuccess);
        Assert.Empty((await _client.GetScheduleAsync(_host)).Value!.Items);
    }

    [Fact]
    public async Task RefusedUploadGivesTheBoardsCode()
    {
        // A 4:2:2 JPEG (luma sampling 0x21) gets HTTP 415 with UnsupportedJpegSampling. The answer
        // is neither retriable nor a transport failure, and nothing is stored.
        var res = await Upload("422.jpg", TestJpeg.Frame(0x21));
        Assert.False(res.IsSuccess);
        Assert.False(res.TransportFailed);
        Assert.Equal((415, Dcv2Api.UnsupportedJpegSampling, false), (res.Error!.StatusCode, res.Error.Code, res.Error.IsRetriableTransient));
        Assert.Empty((await _client.ListAsync(_host, null)).Value!.Result!.Items);
    }

    [Fact]
    public async Task UnreachableBoardIsATransportFailure()
    {
        // Nothing listens on a port that was just found free, so the connection is refused.
        var closed = $"127.0.0.1:{VirtualBoard.FreeLoopbackPort()}";

        var list = await _client.ListAsync(closed, "\"v1\"");
        // An empty host also ends as a transport failure with a null Error rather than an
        // exception.
        var stats = await _client.GetStatsAsync("");
        foreach (var (ok, transport, error) in new[] { (list.IsSuccess, list.TransportFailed, list.Error), (stats.IsSuccess, stats.TransportFailed, stats.Error) })
            Assert.Equal((false, true, (Dcv2Error?)null), (ok, transport, error));
    }

    [Fact]
    public async Task CallersCancellationStillThrows()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // Unlike a transport failure, a cancelled caller token comes out as
        // OperationCanceledException and not as a failed result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _client.GetStatsAsync(_host, cts.Token));
    }
}
