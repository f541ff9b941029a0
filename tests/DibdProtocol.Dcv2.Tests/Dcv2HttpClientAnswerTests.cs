using System.Net;
using System.Text;

namespace DibdProtocol.Dcv2.Tests;

/// <summary>How the client reads answers a board may give (canned responses; no network).</summary>
public class Dcv2HttpClientAnswerTests
{
    /// <summary>
    /// The handler keeps the last request, answers with the canned status and a UTF-8 JSON body,
    /// and lets the callback add headers such as Retry-After.
    /// </summary>
    private sealed class Canned(HttpStatusCode status, string body, Action<HttpResponseMessage>? headers = null) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Request = request;
            var resp = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            headers?.Invoke(resp);
            return Task.FromResult(resp);
        }
    }

    private static Dcv2HttpClient Client(Canned handler) => new(new HttpClient(handler));

    [Theory]
    [InlineData("""{"raw_assets":{"total_kb":100,"used_kb":"40"},"sdcard":"unresolved"}""", 60L, null, false, true)]
    [InlineData("""{"raw_assets":{"state":"unresolved"},"sdcard":{"total_kb":2048,"free_kb":2000},"unresolved":[]}""", null, 2000L, true, false)]
    [InlineData("""{"raw_assets":{"free_kb":7},"sdcard":null,"unresolved":["sdcard"]}""", 7L, null, false, true)]
    [InlineData("""[]""", null, null, false, false)]
    public async Task StatsAreReadLeniently(string json, long? rawFree, long? sdFree, bool rawUnresolved, bool sdUnresolved)
    {
        var r = await Client(new Canned(HttpStatusCode.OK, json)).GetStatsAsync("board");
        Assert.True(r.IsSuccess);
        var s = r.Value!;
        Assert.Equal((rawFree, sdFree, rawUnresolved, sdUnresolved),
            (s.RawAssets?.FreeKb, s.SdCard?.FreeKb, s.IsUnresolved("raw_assets"), s.IsUnresolved("sdcard")));
    }

    [Theory]
    [InlineData(503, """{"error":"storage_unresolved"}""", null, true, true, 20_000)]        // no delay named: 20 s
    [InlineData(503, """{"error":"store_switching","retry_after_ms":1500}""", 9, true, false, 1_500)] // body wins over header
    [InlineData(503, """{"error":{"code":"store_switching"}}""", 4, true, false, 4_000)]       // Retry-After seconds
    [InlineData(507, """{"error":"insufficient_storage"}""", null, false, false, 0)]
    [InlineData(404, "", null, false, false, 0)]                                               // old firmware: bare 404
    public async Task RefusalMapsToTheRetryDecision(int status, string body, int? retryAfterS, bool transient, bool unresolved, int delayMs)
    {
        var handler = new Canned((HttpStatusCode)status, body, resp =>
        {
            if (retryAfterS is { } s) resp.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(s));
        });
        var r = await Client(handler).PostScheduleAsync("board", new Dcv2ScheduleRequest([new("1", 5000)]));
        // A refusal is neither success nor transport failure, because the board did answer.
        Assert.False(r.IsSuccess || r.TransportFailed);
        Assert.Equal(status, r.Error!.StatusCode);
        Assert.Equal((transient, unresolved, TimeSpan.FromMilliseconds(delayMs)),
            (r.Error.IsRetriableTransient, r.Error.IsStorageUnresolved, r.Error.RetryDelay));
        Assert.Equal(new Uri("http://board/api/v2/schedule"), handler.Request!.RequestUri);
    }

    [Fact]
    public async Task UnreadableAnswerFailsWithoutError()
    {
        var r = await Client(new Canned(HttpStatusCode.OK, "<html>")).ListAsync("127.0.0.1:81", null);
        Assert.False(r.IsSuccess || r.TransportFailed);
        // IsSuccess can be false with Error null, so callers must not assume Error is set on
        // failure.
        Assert.Null(r.Error);
    }
}
