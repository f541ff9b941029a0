/*
 * Turns a diagnostics response, already parsed into a key-to-JsonElement dictionary, into short
 * display strings for the firmware, network, memory, board, storage, boot, breadcrumb and
 * display-performance lines. Most parsers read through GetStr, which returns the raw text of a
 * JSON string or number and an empty string otherwise, so a missing key and a key of another JSON
 * kind are handled the same way. Most lines add each present item to a list in a fixed order and
 * join the items with two spaces. When nothing is present they fall back to "—". The static
 * parsers share no state and can be called in any order; the record only carries their finished
 * strings plus the raw JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Models;

/// <summary>`?`=diag 응답의 key=value 값을 표시 문자열로 펼친 결과.</summary>
public sealed record BoardDiagnosticsResult(
    string FirmwareLine,
    string NetworkLine,
    string MemoryLine,
    string BoardLine,
    string RawJson)
{
    /// <summary>
    /// Uses the same "—" placeholder the parsers return when no fields are found, and sets RawJson
    /// to an empty string.
    /// </summary>
    public static readonly BoardDiagnosticsResult Empty = new("—", "—", "—", "—", string.Empty);

    /// <summary>cf 해석 결과.</summary>
    public TextImageColorFormat? BoardColorFormat { get; init; }

    /// <remarks>형식은 `FW {v}  ({date})`, date가 없으면 `FW {v}`.</remarks>
    public static string ParseFirmwareLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        var v = GetStr(fields, "v");
        var date = GetStr(fields, "date");
        // Only when both values are empty does the line collapse to "—"; a date without a version
        // still takes the last format, with an empty version slot.
        if (string.IsNullOrEmpty(v) && string.IsNullOrEmpty(date))
            return "—";
        if (string.IsNullOrEmpty(date))
            return $"FW {v}";
        return $"FW {v}  ({date})";
    }

    /// <remarks>eth/ip/mqtt/rssi 항목을 join한다. eth·mqtt·rssi에는 ETH/MQTT/RSSI 프리픽스를 붙인다.</remarks>
    public static string ParseNetworkLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        // Item order is fixed as ETH, ip, MQTT, RSSI regardless of the JSON key order; for example
        // eth="UP" and rssi=-60 give "ETH UP  RSSI -60", because a number keeps its raw text.
        var items = new List<string>(4);
        var eth = GetStr(fields, "eth");
        if (!string.IsNullOrEmpty(eth)) items.Add($"ETH {eth}");
        var ip = GetStr(fields, "ip");
        if (!string.IsNullOrEmpty(ip)) items.Add(ip);
        var mqtt = GetStr(fields, "mqtt");
        if (!string.IsNullOrEmpty(mqtt)) items.Add($"MQTT {mqtt}");
        var rssi = GetStr(fields, "rssi");
        if (!string.IsNullOrEmpty(rssi)) items.Add($"RSSI {rssi}");
        return items.Count == 0 ? "—" : string.Join("  ", items);
    }

    /// <remarks>heap [now,min], psram [now,min] 배열. psram은 스칼라 숫자도 허용한다.</remarks>
    public static string ParseMemoryLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        var items = new List<string>(4);

        // A scalar heap, or an array with fewer than two elements, is dropped without a
        // placeholder.
        if (fields.TryGetValue("heap", out var heapArr) && heapArr.ValueKind == JsonValueKind.Array)
        {
            var parts = heapArr.EnumerateArray().ToArray();
            // `[0]`은 now, `[1]`은 min.
            if (parts.Length >= 2)
            {
                // Example: [262144, 180000] becomes "heap 256K/175K", since 180000/1024 truncates
                // to 175.
                var heapNow = FormatBytes(parts[0]);
                var heapMin = FormatBytes(parts[1]);
                items.Add($"heap {heapNow}/{heapMin}");
            }
        }

        // sram must be a JSON number, and an integer zero is hidden rather than shown as "0KB";
        // for example 320 gives "sram 320KB".
        if (fields.TryGetValue("sram", out var sram) && sram.ValueKind == JsonValueKind.Number && !IsZeroNumber(sram))
            items.Add($"sram {FormatKb(sram)}");

        if (fields.TryGetValue("psram", out var psram))
        {
            // The array form prints now/min through FormatKb and, unlike the scalar form, is not
            // filtered for zero; for example [4096, 2048] gives "psram 4M/2M".
            if (psram.ValueKind == JsonValueKind.Array)
            {
                var parts = psram.EnumerateArray().ToArray();
                if (parts.Length >= 2)
                {
                    items.Add("psram " + FormatKb(parts[0]) + "/" + FormatKb(parts[1]));
                }
            }
            else if (psram.ValueKind == JsonValueKind.Number && !IsZeroNumber(psram))
            {
                items.Add($"psram {FormatKb(psram)}");
            }
        }

        // up: 가동 시간(초).
        var up = GetStr(fields, "up");
        if (!string.IsNullOrEmpty(up))
            items.Add($"up {up}s");

        return items.Count == 0 ? "—" : string.Join("  ", items);
    }

    /// <summary>OTA 적용 상태.
    /// ota_res 0=시도 없음/1=적용 성공/2=검증 실패/3=set_boot 실패/4=쓰기 실패/5=stale 중단/6=진행 중.
    /// ota_off 또는 ota_res가 없으면 null.</summary>
    public static string? FormatOtaApply(IReadOnlyDictionary<string, JsonElement> fields)
    {
        // Both keys must be JSON numbers that fit an int, so a missing, string, fractional or
        // out-of-range value for either key yields null instead of a partial status.
        if (!TryGetInt(fields, "ota_off", out var off)) return null;
        if (!TryGetInt(fields, "ota_res", out var res)) return null;

        // Example: ota_off=65536 and ota_res=1 give "적용 상태: 적용 성공 · 파티션 0x10000".
        return $"적용 상태: {DescribeOtaResult(res)} · 파티션 0x{off:X}";
    }

    /// <summary>
    /// Codes outside 0–6 keep their number in the text, so unfamiliar results are still shown.
    /// </summary>
    private static string DescribeOtaResult(int res) => res switch
    {
        0 => "시도 없음",
        1 => "적용 성공",
        2 => "검증 실패",
        3 => "set_boot 실패",
        4 => "쓰기 실패",
        5 => "stale 중단",
        6 => "진행 중",
        _ => $"결과 코드 {res}",
    };

    private static bool TryGetInt(IReadOnlyDictionary<string, JsonElement> fields, string key, out int value)
    {
        value = 0;
        // value is reset first so that callers see 0 whenever the key is absent or not a number.
        return fields.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out value);
    }

    /// <remarks>보드 필드는 board/w/h/cf 형식이며, 폭과 높이가 모두 있을 때만 (WxH), CF는 CF:{cf}로 표시한다.</remarks>
    public static string ParseBoardLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        var items = new List<string>(3);
        var board = GetStr(fields, "board");
        if (!string.IsNullOrEmpty(board)) items.Add($"board {board}");

        var w = GetStr(fields, "w");
        var h = GetStr(fields, "h");
        // Width and height appear only as a pair, so w=64 and h=32 give "(64x32)"; either one
        // alone is dropped.
        if (!string.IsNullOrEmpty(w) && !string.IsNullOrEmpty(h))
            items.Add($"({w}x{h})");

        var colorFormat = GetStr(fields, "cf");
        if (!string.IsNullOrEmpty(colorFormat)) items.Add($"CF:{colorFormat}");

        return items.Count == 0 ? "—" : string.Join("  ", items);
    }

    /// <summary>
    /// Passes the same cf text shown in the board line; an absent or non-text cf arrives as an
    /// empty string, not null.
    /// </summary>
    public static TextImageColorFormat? ParseBoardColorFormat(IReadOnlyDictionary<string, JsonElement> fields)
        => ColorFormatNegotiation.ParseNkCf(GetStr(fields, "cf"));

    public static string ParseUsbLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        // The state is checked in this order: an empty state gives "—", any state other than
        // MOUNTED (case-insensitive) gives "없음", and a mounted device with no detail fields gives
        // "장착됨".
        var state = GetStr(fields, "state");
        if (string.IsNullOrEmpty(state)) return "—";
        if (!IsMounted(state)) return "없음";

        var parts = new List<string>(4);
        var name = GetStr(fields, "name");
        if (!string.IsNullOrEmpty(name)) parts.Add(name);
        var fs = GetStr(fields, "fs");
        if (!string.IsNullOrEmpty(fs)) parts.Add(fs);
        AppendCapacity(parts, fields);
        AppendFileCount(parts, fields);
        return parts.Count == 0 ? "장착됨" : string.Join("  ", parts);
    }

    public static string ParseSdLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        var state = GetStr(fields, "state");
        if (string.IsNullOrEmpty(state)) return "—";
        if (!IsMounted(state)) return "없음";

        // SD details are type, class, capacity and file count, in that order.
        var parts = new List<string>(4);
        var type = GetStr(fields, "type");
        if (!string.IsNullOrEmpty(type)) parts.Add(type);
        var c = GetStr(fields, "class");
        if (!string.IsNullOrEmpty(c)) parts.Add($"class {c}");
        AppendCapacity(parts, fields);
        AppendFileCount(parts, fields);
        return parts.Count == 0 ? "장착됨" : string.Join("  ", parts);
    }

    public static string ParseFlashLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        var state = GetStr(fields, "state");
        if (string.IsNullOrEmpty(state)) return "—";
        // Flash treats "OK" as its healthy state instead of MOUNTED, and falls back to "정상" when
        // no detail fields are present.
        if (!string.Equals(state, "OK", StringComparison.OrdinalIgnoreCase)) return "없음";

        var parts = new List<string>(4);
        var addr = GetStr(fields, "addr");
        if (!string.IsNullOrEmpty(addr)) parts.Add($"addr {addr}");
        var size = GetStr(fields, "size");
        var free = GetStr(fields, "free");
        // Example: size="16M" and free="4M" give "size 16M (free 4M)"; free on its own is still
        // shown as "free 4M".
        if (!string.IsNullOrEmpty(size))
        {
            parts.Add(!string.IsNullOrEmpty(free) ? $"size {size} (free {free})" : $"size {size}");
        }
        else if (!string.IsNullOrEmpty(free))
        {
            parts.Add($"free {free}");
        }
        AppendFileCount(parts, fields);
        return parts.Count == 0 ? "정상" : string.Join("  ", parts);
    }

    public static string ParseBootLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        var items = new List<string>(4);
        var rst = GetStr(fields, "rst");
        if (!string.IsNullOrEmpty(rst)) items.Add($"rst {rst}");
        var up = GetStr(fields, "up");
        if (!string.IsNullOrEmpty(up)) items.Add($"up {up}s");
        var boot = GetStr(fields, "boot");
        if (!string.IsNullOrEmpty(boot)) items.Add($"boot {boot}");
        var crash = GetStr(fields, "crash");
        // The comparison is on text, so both a numeric 0 (raw text "0") and the string "0" hide
        // the crash item.
        if (!string.IsNullOrEmpty(crash) && crash != "0") items.Add($"crash {crash}");
        return items.Count == 0 ? "—" : string.Join("  ", items);
    }

    public static string ParseRtcBreadcrumbLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        var bcOk = GetStr(fields, "bc_ok");
        // An absent bc_ok gives "—" and "0" gives the no-breadcrumb text; any other value goes on
        // to the detail items.
        if (string.IsNullOrEmpty(bcOk)) return "—";
        if (bcOk == "0") return "breadcrumb 없음";
        var items = new List<string>(4);
        var ph = GetStr(fields, "ph");
        if (!string.IsNullOrEmpty(ph)) items.Add($"ph {ph}");
        var wdt = GetStr(fields, "wdt");
        var wdtn = GetStr(fields, "wdtn");
        // Either half of a pair is enough to add the item, and CauseDev formats whichever halves
        // exist.
        if (!string.IsNullOrEmpty(wdt) || !string.IsNullOrEmpty(wdtn))
            items.Add($"재부팅 {CauseDev(wdt, wdtn)}");
        var pwdt = GetStr(fields, "pwdt");
        var pwdtn = GetStr(fields, "pwdtn");
        if (!string.IsNullOrEmpty(pwdt) || !string.IsNullOrEmpty(pwdtn))
            items.Add($"이전재부팅 {CauseDev(pwdt, pwdtn)}");
        return items.Count == 0 ? "정상" : string.Join("  ", items);
    }

    private static string CauseDev(string cause, string dev)
    {
        if (!string.IsNullOrEmpty(cause) && !string.IsNullOrEmpty(dev)) return $"원인 {cause} / 장치 {dev}";
        if (!string.IsNullOrEmpty(cause)) return $"원인 {cause}";
        if (!string.IsNullOrEmpty(dev)) return $"장치 {dev}";
        return "0";
    }

    public static string ParseDisplayPerformanceLine(IReadOnlyDictionary<string, JsonElement> fields)
    {
        var items = new List<string>(5);
        var fps = GetStr(fields, "fps");
        if (!string.IsNullOrEmpty(fps)) items.Add($"fps {fps}");
        var rowUs = GetStr(fields, "row_us");
        if (!string.IsNullOrEmpty(rowUs)) items.Add($"row {rowUs}µs");
        var targetHz = GetStr(fields, "target_hz");
        if (!string.IsNullOrEmpty(targetHz))
            items.Add(targetHz == "0" ? "목표 자동" : $"목표 {targetHz}Hz");
        var maxW = GetStr(fields, "max_w");
        var maxWHz = GetStr(fields, "max_w_hz");
        if (!string.IsNullOrEmpty(maxW))
        {
            // max_w_hz is only shown as a suffix of max_w; on its own it is dropped.
            items.Add(!string.IsNullOrEmpty(maxWHz) ? $"max_w {maxW}({maxWHz}Hz)" : $"max_w {maxW}");
        }
        return items.Count == 0 ? "—" : string.Join("  ", items);
    }

    /// <summary>target_hz 정수값(0=자동, 1 이상=지정값).</summary>
    public static bool TryGetTargetHz(IReadOnlyDictionary<string, JsonElement> fields, out int hz)
    {
        hz = 0;
        var raw = GetStr(fields, "target_hz");
        if (string.IsNullOrEmpty(raw)) return false;
        // Parsing runs on GetStr's text, so both "60" and a numeric 60 succeed, while a fractional
        // value or a negative value returns false.
        return int.TryParse(raw, out hz) && hz >= 0;
    }

    /// <summary>fps 원문 문자열.</summary>
    public static string? GetMeasuredFps(IReadOnlyDictionary<string, JsonElement> fields) => GetStr(fields, "fps");

    /// <summary>
    /// Returns an empty string rather than null when max_w is absent or not a string or number.
    /// </summary>
    public static string? GetMaxWidth(IReadOnlyDictionary<string, JsonElement> fields) => GetStr(fields, "max_w");

    private static bool IsMounted(string state) => string.Equals(state, "MOUNTED", StringComparison.OrdinalIgnoreCase);

    private static void AppendCapacity(List<string> parts, IReadOnlyDictionary<string, JsonElement> fields)
    {
        // Example: total_gb=32 and free_gb=12 give "12/32GB"; free_gb without total_gb is dropped.
        var total = GetStr(fields, "total_gb");
        var free = GetStr(fields, "free_gb");
        if (!string.IsNullOrEmpty(total) && !string.IsNullOrEmpty(free))
            parts.Add($"{free}/{total}GB");
        else if (!string.IsNullOrEmpty(total))
            parts.Add($"{total}GB");
    }

    private static void AppendFileCount(List<string> parts, IReadOnlyDictionary<string, JsonElement> fields)
    {
        var count = GetStr(fields, "count");
        // Example: count=57 gives "57개".
        if (!string.IsNullOrEmpty(count)) parts.Add($"{count}개");
    }

    private static string GetStr(IReadOnlyDictionary<string, JsonElement> fields, string key)
    {
        if (!fields.TryGetValue(key, out var v)) return string.Empty;
        // Booleans, null, arrays and objects all map to an empty string, so callers treat them as
        // absent; numbers keep their exact raw text, so 1.50 stays "1.50".
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? string.Empty,
            JsonValueKind.Number => v.GetRawText(),
            _ => string.Empty,
        };
    }

    /// <summary>heap 요소를 K 단위로 표시한다: 바이트 >= 1024이면 정수 나눗셈으로 K 단위
    /// (`262144` -> `256K`), 그 외에는 원문을 그대로 표시한다.</summary>
    private static string FormatBytes(JsonElement elem)
    {
        // Any element that is not a number is shown as its raw JSON text, without scaling.
        if (elem.ValueKind != JsonValueKind.Number)
            return elem.GetRawText();

        return FormatBytes(elem.GetRawText());
    }

    /// <summary>정수로 해석되지 않거나 1024 미만이면 원문을 그대로 표시한다.</summary>
    private static string FormatBytes(string raw)
    {
        // Fractional text such as "1024.5" fails the long parse and is shown unchanged.
        if (!long.TryParse(raw, out var bytes))
            return raw;
        // Integer division truncates, so 2047 gives "1K", while 1023 stays "1023" with no suffix.
        if (bytes >= 1024)
            return $"{bytes / 1024}K";
        return raw;
    }

    /// <summary>KB 숫자를 K/M 접미사로 맞춘다: >= 1024KB이면 정수 나눗셈으로 M(`1536` -> `1M`),
    /// 그 외에는 KB 접미사(`12` -> `12KB`).</summary>
    private static string FormatKb(JsonElement elem)
    {
        if (elem.ValueKind != JsonValueKind.Number)
            return elem.GetRawText();

        return FormatKb(elem.GetRawText());
    }

    /// <summary>정수로 해석되지 않는 문자열은 그대로 표시한다.</summary>
    private static string FormatKb(string raw)
    {
        if (!long.TryParse(raw, out var kb))
            return raw;
        // Example: 1536 gives "1M" by truncation, and 500 gives "500KB".
        if (kb >= 1024)
            return $"{kb / 1024}M";
        return $"{kb}KB";
    }

    /// <summary>
    /// Used by the sram and scalar psram checks; a value that does not fit a long is not counted as
    /// zero, so it is still displayed.
    /// </summary>
    private static bool IsZeroNumber(JsonElement elem)
        => elem.ValueKind == JsonValueKind.Number && elem.TryGetInt64(out var n) && n == 0;
}
