/*
 * Fetches a device's /status JSON over HTTP and reads two optional integer fields, scan_frame_cnt
 * and refresh_fps_x100. ReadScanAsync builds the URL, hands the response stream to the parsers,
 * and returns null on a non-success status, request errors, timeouts, cancellation or malformed
 * JSON. Both ParseStatusJson overloads share one root reader, which accepts each field as a JSON
 * number or a numeric string.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace DalnoDex.Desktop.Services;

/// <summary>DB720 /status JSON: scan_frame_cnt, refresh_fps_x100.</summary>
public sealed class Db720StatusService
{
    /// <summary>
    /// One client is reused for every call, and the 3-second timeout stops a silent device from
    /// hanging the caller.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(3)
    };

    public async Task<(long? ScanFrameCnt, int? RefreshFpsX100)?> ReadScanAsync(string ip, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ip))
            return null;
        try
        {
            var host = ip.Trim();
            var col = host.IndexOf(':');
            if (col >= 0)
                host = host.Substring(0, col);
            var url = $"http://{host}/status";
            using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return ParseStatusJson(stream);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            // Both the 3-second timeout and cancellation through ct arrive here.
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static (long? ScanFrameCnt, int? RefreshFpsX100) ParseStatusJson(Stream json)
    {
        using var doc = JsonDocument.Parse(json);
        return ParseStatusRoot(doc.RootElement);
    }

    internal static (long? ScanFrameCnt, int? RefreshFpsX100) ParseStatusJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return ParseStatusRoot(doc.RootElement);
    }

    private static (long? ScanFrameCnt, int? RefreshFpsX100) ParseStatusRoot(JsonElement root)
    {
        // A non-object root such as an array yields (null, null), not null, so the caller still
        // sees a successful read.
        if (root.ValueKind != JsonValueKind.Object)
            return (null, null);
        var scan = TryGetLong(root, "scan_frame_cnt");
        var fps = TryGetInt(root, "refresh_fps_x100");
        return (scan, fps);
    }

    private static long? TryGetLong(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var el))
            return null;
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                // Values that have a fraction, such as 1.5, or exceed the long range give null
                // instead of throwing.
                return el.TryGetInt64(out var ln) ? ln : null;
            case JsonValueKind.String:
                return long.TryParse(el.GetString(), out var ls) ? ls : null;
            default:
                return null;
        }
    }

    private static int? TryGetInt(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var el))
            return null;
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                // For example, 1.5 or a value above int.MaxValue gives null.
                return el.TryGetInt32(out var n) ? n : null;
            case JsonValueKind.String:
                return int.TryParse(el.GetString(), out var s) ? s : null;
            default:
                return null;
        }
    }
}
