using System.Globalization;
using System.Text.Json;

namespace DibdProtocol.Dcv2;

/// <summary>Lenient readers for the board's JSON: ids and numbers may come as strings or numbers.</summary>
internal static class Dcv2Json
{
    public static string? String(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        };
    }

    public static long? Long(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number)
        {
            if (v.TryGetInt64(out var l)) return l;
            return v.TryGetDouble(out var d) ? (long)d : null;
        }
        if (v.ValueKind == JsonValueKind.String &&
            double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
            return (long)p;
        return null;
    }

    /// <summary>The array <paramref name="name"/> of <paramref name="obj"/>, or of the root itself when it is an array.</summary>
    public static IEnumerable<JsonElement> Array(JsonElement obj, string name)
    {
        if (obj.ValueKind == JsonValueKind.Array) return obj.EnumerateArray();
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array)
            return a.EnumerateArray();
        return [];
    }
}
