using System.Text.Json;
using System.Text.Json.Nodes;

namespace DibdProtocol.Protocol;

/// <summary>
/// JSON bodies of the category commands (CJSON). Key names are chosen here (the callers show none): the board-function
/// write (P6) uses the same keys as the board-function read (P7), so what the program writes, <see cref="ParseP7Response"/> reads.
/// </summary>
public static class JsonCommand
{
    /// <summary>H0 screen size: <c>{"h":…,"v":…,"layout":…}</c> (pixels; h = columns × 16, v = rows × 16).</summary>
    public static string BuildH0Input(int h, int v, int layout) =>
        new JsonObject { ["h"] = h, ["v"] = v, ["layout"] = layout }.ToJsonString();

    /// <summary>P6 board-function write; <paramref name="inputHex"/> goes under <c>"debug"</c> and <paramref name="optionHex"/> under <c>"option"</c>.</summary>
    public static string BuildP6Input(int version, string inputHex, int fn10, int fn4, int baud232, int baudTtl, int baud485, string optionHex) =>
        new JsonObject
        {
            ["version"] = version, ["debug"] = inputHex, ["fn10"] = fn10, ["fn4"] = fn4,
            ["baud232"] = baud232, ["baudTtl"] = baudTtl, ["baud485"] = baud485, ["option"] = optionHex,
        }.ToJsonString();

    /// <summary>K0 time sync: <c>{"date":"yyMMdd","dow":0..6,"time":"HHmmss"}</c>.</summary>
    public static string BuildK0Input(string dateYyMMdd, int dayOfWeek, string timeHHmmss) =>
        new JsonObject { ["date"] = dateYyMMdd, ["dow"] = dayOfWeek, ["time"] = timeHHmmss }.ToJsonString();

    /// <summary>L4 font file names: <c>{"fonts":["…","…"]}</c> (at most two slots are used by the board).</summary>
    public static string BuildL4Input(IEnumerable<string> fontNames) =>
        new JsonObject { ["fonts"] = new JsonArray((fontNames ?? []).Select(n => (JsonNode?)JsonValue.Create(n)).ToArray()) }.ToJsonString();

    /// <summary>The P7 board-function reply, or null when it is not a JSON object with an integer <c>"version"</c>.</summary>
    public static P7Response? ParseP7Response(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out var ver) || !ver.TryGetInt32(out int version))
                return null;
            return new P7Response(version, Str(root, "debug"), Int(root, "fn10"), Int(root, "fn4"), Int(root, "baud232"),
                Int(root, "baudTtl"), Int(root, "baud485"), Int(root, "address"), Str(root, "option"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static int Int(JsonElement o, string key) =>
        o.TryGetProperty(key, out var e) && (e.ValueKind == JsonValueKind.Number ? e.TryGetInt32(out int n) : int.TryParse(e.GetString(), out n)) ? n : 0;

    private static string Str(JsonElement o, string key) =>
        o.TryGetProperty(key, out var e) ? (e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText()) : "";
}
