using System.Text.Json;

namespace DibdProtocol.Dcv2;

/// <summary>
/// The board's stores: internal memory (<c>raw_assets</c>) and SD card (<c>sdcard</c>).
/// A store the board is still checking is "unresolved": it has no usage yet.
/// </summary>
public sealed class Dcv2Stats
{
    public const string RawAssetsKey = "raw_assets";
    public const string SdCardKey = "sdcard";

    private readonly HashSet<string> _unresolved;

    public Dcv2Stats(Dcv2StorageUsage? rawAssets, Dcv2StorageUsage? sdCard, IEnumerable<string>? unresolved = null)
    {
        RawAssets = rawAssets;
        SdCard = sdCard;
        _unresolved = new HashSet<string>(unresolved ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public Dcv2StorageUsage? RawAssets { get; }
    public Dcv2StorageUsage? SdCard { get; }

    /// <summary>True when the board reports the store named <paramref name="key"/> as still being checked.</summary>
    public bool IsUnresolved(string key) => _unresolved.Contains(key);

    /// <summary>
    /// Lenient reading: a store is an object with <c>total_kb</c> / <c>used_kb</c> / <c>free_kb</c> (numbers or numeric
    /// strings; a missing one is derived from the other two), or the string <c>"unresolved"</c>, or an object with
    /// <c>"state": "unresolved"</c>; a key listed in <c>"unresolved": [...]</c> is unresolved too. Anything else is no usage.
    /// </summary>
    internal static Dcv2Stats Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return new Dcv2Stats(null, null);
        var unresolved = new List<string>();
        if (root.TryGetProperty("unresolved", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var e in list.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String) unresolved.Add(e.GetString()!);

        var raw = ReadStore(root, RawAssetsKey, unresolved);
        var sd = ReadStore(root, SdCardKey, unresolved);
        return new Dcv2Stats(raw, sd, unresolved);
    }

    private static Dcv2StorageUsage? ReadStore(JsonElement root, string key, List<string> unresolved)
    {
        if (!root.TryGetProperty(key, out var v)) return null;
        if (v.ValueKind == JsonValueKind.String)
        {
            if (IsUnresolvedWord(v.GetString())) unresolved.Add(key);
            return null;
        }
        if (v.ValueKind != JsonValueKind.Object) return null;
        if (v.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String && IsUnresolvedWord(state.GetString()))
        {
            unresolved.Add(key);
            return null;
        }

        long? total = Dcv2Json.Long(v, "total_kb"), used = Dcv2Json.Long(v, "used_kb"), free = Dcv2Json.Long(v, "free_kb");
        if (free is null && total is not null && used is not null) free = total - used;
        if (free is null) return null;
        total ??= used is not null ? used + free : free;
        used ??= total - free;
        return new Dcv2StorageUsage(total.Value, used.Value, Math.Max(0, free.Value));
    }

    private static bool IsUnresolvedWord(string? s) => string.Equals(s, "unresolved", StringComparison.OrdinalIgnoreCase);
}
