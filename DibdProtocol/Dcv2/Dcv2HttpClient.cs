/*
 * Runs each board call through one private sender. A public method builds the path, the body and a
 * time limit, then hands SendAsync a delegate that reads the parsed JSON. SendAsync turns the host
 * into a base address, sends the request under the limit and reads the whole body once. A non-2xx
 * status other than 304 becomes a Dcv2Error from ReadError, and a body that is not JSON becomes
 * Failure(null). Otherwise the delegate builds the result. Uploads stream the file through
 * ProgressContent, with a limit that grows with the file size.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace DibdProtocol.Dcv2;

/// <summary>
/// <see cref="IDcv2Client"/> over HTTP to <c>http://{host}/</c> (port 80 unless the host names one); paths in <see cref="Dcv2Api"/>.
/// Network failures and timeouts give <see cref="Dcv2Result{T}.TransportFailed"/>; a non-2xx answer gives a
/// <see cref="Dcv2Error"/> read from the body <c>{"error": code, "retry_after_ms": n}</c> and the Retry-After header.
/// </summary>
public sealed class Dcv2HttpClient : IDcv2Client, IDisposable
{
    /// <summary>Limit for every call but uploads.</summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);
    /// <summary>An upload may take 60 s plus 1 s per 100 KiB of file (a slow board link still finishes).</summary>
    public static readonly TimeSpan UploadBaseTimeout = TimeSpan.FromSeconds(60);
    private const int UploadBytesPerSecond = 100 * 1024;

    /// <summary>
    /// Shared by every call; the sender never changes it, so concurrent calls use the same
    /// connection pool.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// True only for the parameterless constructor, so Dispose leaves a caller's HttpClient open.
    /// </summary>
    private readonly bool _ownsHttp;

    /// <summary>The program's client: its own HttpClient, no proxy (the board is on the local network).</summary>
    public Dcv2HttpClient()
        : this(new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
        }) { Timeout = Timeout.InfiniteTimeSpan }, ownsHttp: true)
    {
    }

    /// <summary>
    /// The caller keeps ownership of the client. If its own Timeout fires first, the cancellation
    /// is not the caller's token, so SendAsync reports it as a transport failure.
    /// </summary>
    public Dcv2HttpClient(HttpClient http) : this(http, ownsHttp: false)
    {
    }

    private Dcv2HttpClient(HttpClient http, bool ownsHttp)
    {
        _http = http;
        _ownsHttp = ownsHttp;
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    /// <summary>
    /// A non-empty etag is sent as If-None-Match, and the board may then answer 304.
    /// </summary>
    public Task<Dcv2Result<Dcv2ConditionalResult<Dcv2ListResult>>> ListAsync(string host, string? etag, CancellationToken ct = default)
        => SendAsync(host, HttpMethod.Get, Dcv2Api.Content, null, etag, CallTimeout, (resp, root) =>
        {
            // SendAsync lets 304 through its status check, so the 304 case is handled here. Its
            // root is an undefined element because the body is empty.
            if (resp.StatusCode == HttpStatusCode.NotModified)
                return Dcv2Result<Dcv2ConditionalResult<Dcv2ListResult>>.Success(Dcv2ConditionalResult<Dcv2ListResult>.Unchanged());
            var items = new List<Dcv2Item>();
            foreach (var e in Dcv2Json.Array(root, "items"))
            {
                var id = Dcv2Json.String(e, "id");
                if (string.IsNullOrEmpty(id)) continue; // an entry without id cannot be played or deleted
                // A missing name shows the id instead, and a missing size counts as 0.
                items.Add(new Dcv2Item(id, Dcv2Json.String(e, "name") ?? id, Dcv2Json.String(e, "mime"), Dcv2Json.Long(e, "size") ?? 0));
            }
            // A missing header gives "". Passing that back as the etag sends no If-None-Match, so
            // the next list is always full.
            var tag = resp.Headers.TryGetValues("ETag", out var tags) ? tags.FirstOrDefault() ?? "" : "";
            return Dcv2Result<Dcv2ConditionalResult<Dcv2ListResult>>.Success(
                Dcv2ConditionalResult<Dcv2ListResult>.Changed(new Dcv2ListResult(tag, items)));
        }, ct);

    /// <summary>
    /// The value is null when the board knows no copy or leaves out id. The size is formatted
    /// invariantly so no culture separators reach the query.
    /// </summary>
    public Task<Dcv2Result<string?>> VerifyAsync(string host, string sha256Hex, long size, CancellationToken ct = default)
        => SendAsync(host, HttpMethod.Get,
            $"{Dcv2Api.Verify}?sha256={Uri.EscapeDataString(sha256Hex)}&size={size.ToString(CultureInfo.InvariantCulture)}",
            null, null, CallTimeout, (_, root) => Dcv2Result<string?>.Success(Dcv2Json.String(root, "id")), ct);

    public Task<Dcv2Result<Dcv2UploadResult>> UploadAsync(string host, Dcv2UploadRequest request,
        IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        // SendAsync takes ownership of the form and disposes it, together with its parts, when the
        // call ends.
        var form = new MultipartFormDataContent
        {
            { new StringContent(request.Name ?? string.Empty), "name" },
        };
        var file = new ProgressContent(request.Content, progress);
        // A Mime that does not parse falls back to application/octet-stream.
        file.Headers.ContentType = MediaTypeHeaderValue.TryParse(request.Mime, out var mime)
            ? mime
            : new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", request.FileName);

        // A 5 MiB file gives 5,242,880 / 102,400 = 51.2 s, so the limit is 111.2 s.
        var timeout = UploadBaseTimeout + TimeSpan.FromSeconds(request.Content.LongLength / (double)UploadBytesPerSecond);
        return SendAsync(host, HttpMethod.Post, Dcv2Api.Content, form, null, timeout, (_, root) =>
        {
            var id = Dcv2Json.String(root, "id");
            // A 2xx answer without id is neither a refusal nor a transport failure, so it carries
            // no error.
            if (string.IsNullOrEmpty(id)) return Dcv2Result<Dcv2UploadResult>.Failure(null);
            // The board's own hash and size win; they are filled in from the request when the board leaves them out.
            var sha = Dcv2Json.String(root, "sha256") ?? Convert.ToHexString(SHA256.HashData(request.Content)).ToLowerInvariant();
            return Dcv2Result<Dcv2UploadResult>.Success(
                new Dcv2UploadResult(id, sha, Dcv2Json.Long(root, "size") ?? request.Content.LongLength));
        }, cancellationToken);
    }

    /// <summary>
    /// Done ignores the body, but a non-empty body that is not JSON still fails in SendAsync before
    /// Done runs.
    /// </summary>
    public Task<Dcv2Result<bool>> DeleteAsync(string host, string id, CancellationToken ct = default)
        => SendAsync(host, HttpMethod.Delete, Dcv2Api.ContentItem(id), null, null, CallTimeout, Done, ct);

    public Task<Dcv2Result<bool>> PreviewAsync(string host, string id, CancellationToken ct = default)
        => SendAsync(host, HttpMethod.Post, Dcv2Api.Preview(id), null, null, CallTimeout, Done, ct);

    public Task<Dcv2Result<Dcv2Stats>> GetStatsAsync(string host, CancellationToken ct = default)
        => SendAsync(host, HttpMethod.Get, Dcv2Api.Stats, null, null, CallTimeout,
            (_, root) => Dcv2Result<Dcv2Stats>.Success(Dcv2Stats.Parse(root)), ct);

    public Task<Dcv2Result<Dcv2ScheduleApplyResult>> PostScheduleAsync(string host, Dcv2ScheduleRequest request, CancellationToken ct = default)
    {
        var body = new ByteArrayContent(WriteManifest(request));
        body.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The schedule id becomes "" when absent. A missing applied count assumes every sent item
        // was applied.
        return SendAsync(host, HttpMethod.Post, Dcv2Api.Schedule, body, null, CallTimeout, (_, root) =>
            Dcv2Result<Dcv2ScheduleApplyResult>.Success(new Dcv2ScheduleApplyResult(
                Dcv2Json.String(root, "schedule_id") ?? string.Empty,
                (int)(Dcv2Json.Long(root, "applied") ?? request.Items.Count))), ct);
    }

    public Task<Dcv2Result<Dcv2ScheduleGetResult>> GetScheduleAsync(string host, CancellationToken ct = default)
        => SendAsync(host, HttpMethod.Get, Dcv2Api.Schedule, null, null, CallTimeout, (_, root) =>
        {
            var items = new List<Dcv2ScheduleItem>();
            foreach (var e in Dcv2Json.Array(root, "items"))
            {
                var id = Dcv2Json.String(e, "id");
                if (string.IsNullOrEmpty(id)) continue;
                // The value is clamped before the cast, so a negative duration becomes 0 and a
                // huge one cannot wrap into a negative int.
                items.Add(new Dcv2ScheduleItem(id, (int)Math.Clamp(Dcv2Json.Long(e, "duration_ms") ?? 0, 0, int.MaxValue)));
            }
            // Unlike PostScheduleAsync, a missing schedule_id stays null here.
            return Dcv2Result<Dcv2ScheduleGetResult>.Success(new Dcv2ScheduleGetResult(Dcv2Json.String(root, "schedule_id"), items));
        }, ct);

    public Task<Dcv2Result<bool>> DeleteScheduleAsync(string host, CancellationToken ct = default)
        => SendAsync(host, HttpMethod.Delete, Dcv2Api.Schedule, null, null, CallTimeout, Done, ct);

    private static Dcv2Result<bool> Done(HttpResponseMessage resp, JsonElement root) => Dcv2Result<bool>.Success(true);

    /// <summary><c>{"version":2,"items":[{"id":"…","duration_ms":5000},…]}</c></summary>
    internal static byte[] WriteManifest(Dcv2ScheduleRequest request)
    {
        using var ms = new MemoryStream();
        // The inner block disposes the writer, which flushes it, before ToArray. Without it the
        // stream could still be missing the buffered JSON.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("version", Dcv2Api.ManifestVersion);
            w.WriteStartArray("items");
            foreach (var item in request.Items)
            {
                w.WriteStartObject();
                w.WriteString("id", item.Id);
                w.WriteNumber("duration_ms", item.DurationMs);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary><c>ip</c>, <c>ip:port</c> or an <c>http(s)://</c> address; anything after the authority is dropped.</summary>
    internal static Uri? BaseUri(string? host)
    {
        var h = (host ?? string.Empty).Trim();
        if (h.Length == 0) return null;
        if (!h.Contains("://", StringComparison.Ordinal)) h = "http://" + h;
        if (!Uri.TryCreate(h, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            return null;
        return new Uri(u.GetLeftPart(UriPartial.Authority) + "/");
    }

    private async Task<Dcv2Result<T>> SendAsync<T>(string host, HttpMethod method, string path, HttpContent? content,
        string? etag, TimeSpan timeout, Func<HttpResponseMessage, JsonElement, Dcv2Result<T>> read, CancellationToken ct)
    {
        // Owning content here disposes it on every exit, including the early return for a bad
        // host.
        using var owned = content;
        var baseUri = BaseUri(host);
        if (baseUri is null) return Dcv2Result<T>.TransportFailure(); // no address to reach

        // Links the caller's token with this call's own limit. The catch below can then tell a
        // timeout from a caller cancellation.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var req = new HttpRequestMessage(method, new Uri(baseUri, path)) { Content = content };
            if (!string.IsNullOrEmpty(etag)) req.Headers.TryAddWithoutValidation("If-None-Match", etag);
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var body = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);

            // An empty body gives a null document and an undefined root, and Dcv2Json readers
            // return null for that.
            using var doc = TryParse(body, out var bad);
            var root = doc?.RootElement ?? default;
            if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.NotModified)
                return Dcv2Result<T>.Failure(ReadError(resp, root));
            // This check comes after the status check, so a refusal with a non-JSON body still
            // gives a Dcv2Error, taking its delay from the Retry-After header.
            if (bad) return Dcv2Result<T>.Failure(null); // answered, but not readable
            // Only these three exception types become Failure(null); any other exception thrown by
            // the read delegate reaches the caller.
            try { return read(resp, root); }
            catch (Exception e) when (e is InvalidOperationException or FormatException or OverflowException)
            {
                return Dcv2Result<T>.Failure(null);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Dcv2Result<T>.TransportFailure(); // our own timeout
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UriFormatException)
        {
            return Dcv2Result<T>.TransportFailure();
        }
    }

    private static JsonDocument? TryParse(byte[] body, out bool bad)
    {
        bad = false;
        if (body.Length == 0) return null;
        try { return JsonDocument.Parse(body); }
        catch (JsonException) { bad = true; return null; }
    }

    /// <summary>
    /// Code from <c>"error"</c> (a string, or an object with <c>"code"</c>) or <c>"code"</c>; delay from
    /// <c>retry_after_ms</c>, else the Retry-After header (seconds or a date).
    /// </summary>
    private static Dcv2Error ReadError(HttpResponseMessage resp, JsonElement root)
    {
        string? code = null;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // For {"error":{"code":"no_entry_slot"}}, String(root, "error") is null because the
            // value is an object, and "code" is absent. The nested lookup below then finds the
            // code.
            code = Dcv2Json.String(root, "error") ?? Dcv2Json.String(root, "code");
            if (code is null && root.TryGetProperty("error", out var err)) code = Dcv2Json.String(err, "code");
        }

        TimeSpan? delay = null;
        // A negative retry_after_ms is ignored and the header is tried instead.
        if (Dcv2Json.Long(root, "retry_after_ms") is { } ms && ms >= 0) delay = TimeSpan.FromMilliseconds(ms);
        else if (resp.Headers.RetryAfter is { } ra)
        {
            if (ra.Delta is { } d) delay = d;
            else if (ra.Date is { } at) delay = at > DateTimeOffset.UtcNow ? at - DateTimeOffset.UtcNow : TimeSpan.Zero;
        }
        return new Dcv2Error((int)resp.StatusCode, code ?? string.Empty, delay);
    }

    /// <summary>The file part; reports the bytes written so far.</summary>
    private sealed class ProgressContent(byte[] data, IProgress<long>? progress) : HttpContent
    {
        /// <summary>
        /// A 150 KiB file is written in three pieces and reports 65,536, then 131,072, then 153,600
        /// bytes.
        /// </summary>
        private const int Chunk = 64 * 1024;

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            for (int off = 0; off < data.Length; off += Chunk)
            {
                int n = Math.Min(Chunk, data.Length - off);
                await stream.WriteAsync(data.AsMemory(off, n), cancellationToken).ConfigureAwait(false);
                // The reported value is the running total, not the size of this piece.
                progress?.Report(off + n);
            }
        }

        /// <summary>
        /// A known length lets HttpClient send a Content-Length header instead of chunked transfer.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = data.Length;
            return true;
        }
    }
}
