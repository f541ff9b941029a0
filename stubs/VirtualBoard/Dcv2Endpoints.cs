// Part of the stand-in board (see VirtualBoard.cs): its DCV2 content store over HTTP, kept in memory.
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DibdProtocol.Dcv2;

namespace DalnoDex.Stubs;

/// <summary>
/// The board's DCV2 store: uploaded files (multipart part <c>file</c>, optional part <c>name</c>), a list with an ETag,
/// the playback order (manifest v2), a preview request and storage usage computed from what it holds.
/// Like the board it takes GIF and 4:2:0 JPEG / MJPEG only. Paths and error codes are <see cref="Dcv2Api"/>'s.
/// </summary>
public sealed class Dcv2Endpoints
{
    /// <summary>Display time bounds of a manifest entry (the program sends 1..3600 s).</summary>
    public const int MinDurationMs = 1000, MaxDurationMs = 3_600_000;

    private readonly object _gate = new();
    private readonly List<Entry> _entries = [];
    private List<(string Id, int DurationMs)> _schedule = [];
    private string? _scheduleId;
    private int _nextId = 1, _version = 1, _scheduleSeq;

    public Dcv2Endpoints(long capacityKb = 8192, int maxEntries = 64)
    {
        CapacityKb = capacityKb;
        MaxEntries = maxEntries;
    }

    public long CapacityKb { get; }
    public int MaxEntries { get; }

    /// <summary>Whether the store holds a media item with this id (what V3 may play).</summary>
    public bool Holds(string id)
    {
        lock (_gate) return _entries.Any(e => e.Id == id);
    }

    /// <summary>Id of the item last asked to show by a preview request.</summary>
    public string? PreviewId { get; private set; }

    private sealed record Entry(string Id, string Name, string FileName, string Mime, string Class, byte[] Bytes, string Sha256)
    {
        public long SizeKb => (Bytes.LongLength + 1023) / 1024;
    }

    /// <summary>Answers a request on a DCV2 path; false when the path is not one of them.</summary>
    public async Task<bool> HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.Trim('/');
        var method = ctx.Request.HttpMethod;
        if (path == Dcv2Api.Content)
        {
            if (method == "GET") List(ctx);
            else if (method == "POST") Upload(ctx, await ReadBodyAsync(ctx).ConfigureAwait(false));
            else NotAllowed(ctx);
            return true;
        }
        if (path == Dcv2Api.Verify)
        {
            if (method == "GET") Verify(ctx);
            else NotAllowed(ctx);
            return true;
        }
        if (path == Dcv2Api.Stats)
        {
            if (method == "GET") Stats(ctx);
            else NotAllowed(ctx);
            return true;
        }
        if (path == Dcv2Api.Schedule)
        {
            if (method == "GET") GetSchedule(ctx);
            else if (method == "POST") PostSchedule(ctx, await ReadBodyAsync(ctx).ConfigureAwait(false));
            else if (method == "DELETE") DeleteSchedule(ctx);
            else NotAllowed(ctx);
            return true;
        }
        if (path.StartsWith(Dcv2Api.Content + "/", StringComparison.Ordinal))
        {
            var rest = path[(Dcv2Api.Content.Length + 1)..];
            bool preview = rest.EndsWith(Dcv2Api.PreviewSuffix, StringComparison.Ordinal);
            if (preview) rest = rest[..^Dcv2Api.PreviewSuffix.Length];
            if (rest.Length == 0 || rest.Contains('/')) return false;
            var id = Uri.UnescapeDataString(rest);
            if (preview && method == "POST") Preview(ctx, id);
            else if (!preview && method == "DELETE") Delete(ctx, id);
            else NotAllowed(ctx);
            return true;
        }
        return false;
    }

    private string Etag => $"\"v{_version}\"";

    private void List(HttpListenerContext ctx)
    {
        lock (_gate)
        {
            ctx.Response.AddHeader("ETag", Etag);
            var ifNoneMatch = ctx.Request.Headers["If-None-Match"];
            if (ifNoneMatch is not null && ifNoneMatch.Split(',').Any(t => t.Trim() == Etag || t.Trim() == "*"))
            {
                ctx.Response.StatusCode = 304;
                return;
            }
            Json(ctx, 200, w =>
            {
                w.WriteStartArray("items");
                foreach (var e in _entries)
                {
                    w.WriteStartObject();
                    w.WriteString("id", e.Id);
                    w.WriteString("name", e.Name);
                    w.WriteString("file_name", e.FileName);
                    w.WriteString("mime", e.Mime);
                    w.WriteString("class", e.Class);
                    w.WriteNumber("size", e.Bytes.LongLength);
                    w.WriteString("sha256", e.Sha256);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            });
        }
    }

    private void Verify(HttpListenerContext ctx)
    {
        var sha = ctx.Request.QueryString["sha256"] ?? string.Empty;
        long.TryParse(ctx.Request.QueryString["size"], NumberStyles.None, CultureInfo.InvariantCulture, out var size);
        lock (_gate)
        {
            var hit = _entries.FirstOrDefault(e => e.Bytes.LongLength == size && string.Equals(e.Sha256, sha, StringComparison.OrdinalIgnoreCase));
            Json(ctx, 200, w =>
            {
                if (hit is null) w.WriteNull("id");
                else w.WriteString("id", hit.Id);
            });
        }
    }

    private void Upload(HttpListenerContext ctx, byte[] body)
    {
        var parts = ParseMultipart(ctx.Request.ContentType, body);
        var file = parts.FirstOrDefault(p => p.Name == "file");
        if (file is null || file.Data.Length == 0)
        {
            Error(ctx, 400, Dcv2Api.EmptyFilePart);
            return;
        }
        var fileName = Path.GetFileName(file.FileName ?? "upload");
        var name = parts.FirstOrDefault(p => p.Name == "name") is { } n && n.Data.Length > 0
            ? Encoding.UTF8.GetString(n.Data)
            : Path.GetFileNameWithoutExtension(fileName);

        var cls = ClassOf(file.Data, file.ContentType, fileName);
        if (cls is null)
        {
            Error(ctx, 415, Dcv2Api.UnsupportedClass);
            return;
        }
        if (cls != "gif")
        {
            var chroma = Dcv2MjpegCheck.Inspect(file.Data, out var change);
            if (chroma != Dcv2MjpegCheck.Chroma.Yuv420 || change != 0)
            {
                Error(ctx, 415, Dcv2Api.UnsupportedJpegSampling);
                return;
            }
        }

        long kb = (file.Data.LongLength + 1023) / 1024;
        var sha = Convert.ToHexString(SHA256.HashData(file.Data)).ToLowerInvariant();
        lock (_gate)
        {
            // Files are told apart by file name: a new upload under the same name replaces the old file and keeps its id.
            var old = _entries.FindIndex(e => string.Equals(e.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            long usedKb = _entries.Where((_, i) => i != old).Sum(e => e.SizeKb);
            if (kb > CapacityKb) { Error(ctx, 413, Dcv2Api.PayloadTooLarge); return; }
            if (usedKb + kb > CapacityKb) { Error(ctx, 507, Dcv2Api.InsufficientStorage); return; }
            if (old < 0 && _entries.Count >= MaxEntries) { Error(ctx, 507, Dcv2Api.NoEntrySlot); return; }

            var mime = file.ContentType ?? "application/octet-stream";
            var entry = new Entry(old >= 0 ? _entries[old].Id : (_nextId++).ToString(CultureInfo.InvariantCulture),
                name, fileName, mime, cls, file.Data, sha);
            if (old >= 0) _entries[old] = entry;
            else _entries.Add(entry);
            _version++;
            Json(ctx, 201, w =>
            {
                w.WriteString("id", entry.Id);
                w.WriteString("name", entry.Name);
                w.WriteString("sha256", sha);
                w.WriteNumber("size", file.Data.LongLength);
            });
        }
    }

    private void Delete(HttpListenerContext ctx, string id)
    {
        lock (_gate)
        {
            if (_entries.RemoveAll(e => e.Id == id) == 0)
            {
                Error(ctx, 404, Dcv2Api.ContentNotFound);
                return;
            }
            _schedule = _schedule.Where(s => s.Id != id).ToList(); // a deleted file leaves the playback order too
            if (PreviewId == id) PreviewId = null;
            _version++;
            Json(ctx, 200, w => w.WriteString("deleted", id));
        }
    }

    private void Preview(HttpListenerContext ctx, string id)
    {
        lock (_gate)
        {
            if (!_entries.Any(e => e.Id == id))
            {
                Error(ctx, 404, Dcv2Api.ContentNotFound);
                return;
            }
            PreviewId = id;
            Json(ctx, 200, w =>
            {
                w.WriteString("preview", id);
                w.WriteNumber("duration_ms", 10_000);
            });
        }
    }

    private void Stats(HttpListenerContext ctx)
    {
        lock (_gate)
        {
            long used = _entries.Sum(e => e.SizeKb);
            Json(ctx, 200, w =>
            {
                w.WriteStartObject(Dcv2Stats.RawAssetsKey);
                w.WriteNumber("total_kb", CapacityKb);
                w.WriteNumber("used_kb", used);
                w.WriteNumber("free_kb", CapacityKb - used);
                w.WriteEndObject();
                w.WriteNull(Dcv2Stats.SdCardKey); // this board has no SD card
            });
        }
    }

    private void GetSchedule(HttpListenerContext ctx)
    {
        lock (_gate)
        {
            Json(ctx, 200, w =>
            {
                if (_scheduleId is null) w.WriteNull("schedule_id");
                else w.WriteString("schedule_id", _scheduleId);
                WriteItems(w, _schedule);
            });
        }
    }

    private void PostSchedule(HttpListenerContext ctx, byte[] body)
    {
        var items = ReadManifest(body);
        if (items is null)
        {
            Error(ctx, 400, Dcv2Api.InvalidManifestV2);
            return;
        }
        lock (_gate)
        {
            if (items.Any(i => !_entries.Any(e => e.Id == i.Id)))
            {
                Error(ctx, 404, Dcv2Api.ContentNotFound); // an unknown id: the order stays as it was
                return;
            }
            _schedule = items;
            _scheduleId = $"s{++_scheduleSeq}";
            Json(ctx, 200, w =>
            {
                w.WriteString("schedule_id", _scheduleId);
                w.WriteNumber("applied", items.Count);
            });
        }
    }

    private void DeleteSchedule(HttpListenerContext ctx)
    {
        lock (_gate)
        {
            _schedule = [];
            _scheduleId = null;
            Json(ctx, 200, w => w.WriteBoolean("cleared", true));
        }
    }

    /// <summary><c>{"version":2,"items":[{"id":"…","duration_ms":n},…]}</c>; null when it is not that.</summary>
    private static List<(string Id, int DurationMs)>? ReadManifest(byte[] body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var v) || !v.TryGetInt32(out var version) || version != Dcv2Api.ManifestVersion
                || !root.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return null;
            var items = new List<(string, int)>();
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object
                    || !e.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || id.GetString() is not { Length: > 0 } sid
                    || !e.TryGetProperty("duration_ms", out var d) || !d.TryGetInt32(out var ms) || ms is < MinDurationMs or > MaxDurationMs)
                    return null;
                items.Add((sid, ms));
            }
            return items;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static void WriteItems(Utf8JsonWriter w, List<(string Id, int DurationMs)> items)
    {
        w.WriteStartArray("items");
        foreach (var (id, ms) in items)
        {
            w.WriteStartObject();
            w.WriteString("id", id);
            w.WriteNumber("duration_ms", ms);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>gif by its signature; jpeg / mjpeg by SOI, mjpeg when the name or type says so. Anything else: null.</summary>
    private static string? ClassOf(byte[] data, string? mime, string fileName)
    {
        if (data.AsSpan().StartsWith("GIF8"u8)) return "gif";
        if (data.Length < 2 || data[0] != 0xFF || data[1] != 0xD8) return null;
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext is ".mjpg" or ".mjpeg" || string.Equals(mime, "video/x-motion-jpeg", StringComparison.OrdinalIgnoreCase)
            ? "mjpeg"
            : "jpeg";
    }

    private sealed record Part(string? Name, string? FileName, string? ContentType, byte[] Data);

    /// <summary>Splits a multipart/form-data body into its parts (name, file name, type, bytes).</summary>
    private static List<Part> ParseMultipart(string? contentType, byte[] body)
    {
        var parts = new List<Part>();
        if (!MediaTypeHeaderValue.TryParse(contentType, out var type)
            || type.Parameters.FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value is not { } b)
            return parts;
        var delim = Encoding.ASCII.GetBytes("--" + b.Trim('"'));
        var span = body.AsSpan();
        int pos = span.IndexOf(delim);
        while (pos >= 0)
        {
            pos += delim.Length;
            if (pos + 2 > span.Length || span.Slice(pos, 2).SequenceEqual("--"u8)) break; // closing delimiter
            pos += 2; // CRLF after the delimiter
            int headEnd = span[pos..].IndexOf("\r\n\r\n"u8);
            if (headEnd < 0) break;
            var head = Encoding.UTF8.GetString(span.Slice(pos, headEnd));
            int dataStart = pos + headEnd + 4;
            int next = span[dataStart..].IndexOf([.. "\r\n"u8, .. delim]);
            if (next < 0) break;

            string? name = null, fileName = null, partType = null;
            foreach (var line in head.Split("\r\n"))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                var value = line[(colon + 1)..].Trim();
                var key = line[..colon].Trim();
                if (key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)
                    && ContentDispositionHeaderValue.TryParse(value, out var cd))
                {
                    name = cd.Name?.Trim('"');
                    fileName = cd.FileNameStar ?? cd.FileName?.Trim('"');
                }
                else if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    partType = value;
            }
            parts.Add(new Part(name, fileName, partType, span.Slice(dataStart, next).ToArray()));
            pos = dataStart + next + 2;
        }
        return parts;
    }

    private static async Task<byte[]> ReadBodyAsync(HttpListenerContext ctx)
    {
        using var ms = new MemoryStream();
        await ctx.Request.InputStream.CopyToAsync(ms).ConfigureAwait(false);
        return ms.ToArray();
    }

    private static void NotAllowed(HttpListenerContext ctx) => ctx.Response.StatusCode = 405;

    private static void Error(HttpListenerContext ctx, int status, string code)
        => Json(ctx, status, w => w.WriteString("error", code));

    private static void Json(HttpListenerContext ctx, int status, Action<Utf8JsonWriter> fields)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            fields(w);
            w.WriteEndObject();
        }
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = ms.Length;
        ctx.Response.OutputStream.Write(ms.GetBuffer(), 0, (int)ms.Length);
    }
}
