// Part of the stand-in board (see VirtualBoard.cs): what the board holds. Every command that writes a value keeps it
// here, and every read answers from it (the clock runs on from the time last set), in the shape the program's parsers read.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DibdProtocol.Codec;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace DalnoDex.Stubs;

/// <summary>
/// The board's state and the answers of the commands that read or write it. ASCII replies are the body after
/// <c>![AA{code}</c>; legacy reads give the bare value (<c>31</c> → <c>yyMMddDHHmmss</c>), category reads a JSON body.
/// A firmware line older than <see cref="MinCategoryVersion"/> makes every category command answer <c>F3</c>.
/// </summary>
public sealed partial class BoardState
{
    /// <summary>Model, firmware version and colour token, as the board's firmware-info line gives them.</summary>
    public const string CurrentFirmwareLine = "DB520 V4.1.5 16C";

    /// <summary>A firmware from before the category commands: the program then sends the legacy ones.</summary>
    public const string LegacyFirmwareLine = "DB520 V3.5.0 16C";

    /// <summary>First firmware with the two-letter category commands (the program's MessageService.MinCategoryVersion).</summary>
    public static readonly FirmwareVersion MinCategoryVersion = new(3, 6, 1);

    /// <summary>Licence query (category command chosen by the program's FirmwareService). Always answers unlicensed.</summary>
    public const string LicenseCommand = "M5";

    public const string LicenseReply = """{"licensed":false,"anchor":"VB-0001","class":"P4"}""";

    /// <summary>OTA partition offset the diagnostics report (chosen).</summary>
    public const int OtaOffset = 0x110000;

    /// <summary>Category commands that only set a value (kept in <see cref="Settings"/>, answered <c>0</c>).</summary>
    private static readonly HashSet<string> SetOnly = ["H4", "H6", "J0", "J1", "J2", "J3", "J4", "J5", "L0", "L1", "L4", "M3", "M9", "P3", "P4"];

    private readonly ConcurrentDictionary<string, string> _settings = new();
    private readonly Stopwatch _up = Stopwatch.StartNew(), _sinceClockSet = Stopwatch.StartNew();
    private DateTime _clockSetTo = DateTime.Now;

    public sealed record InfoItem(int Color, string Code);

    /// <summary>Board functions (P0 / legacy B2 / B3): debug bits, pin functions, baud indexes, RS485 address, font option.</summary>
    public sealed record Functions(int Debug, int Fn10, int Fn4, int Baud232, int BaudTtl, int Baud485, int Address, string Option);

    /// <summary>Result of the last web-screen image (W4): res 1 = written, -11 wrong size, -12 not a littlefs image.</summary>
    public sealed record WwwRecord(int Res, long Ms, long Size, string Sha, string Img);

    public string FirmwareInfoLine { get; set; } = CurrentFirmwareLine;

    public FirmwareVersion? Version => Tokens(FirmwareInfoLine).Select(FirmwareVersion.TryParse).FirstOrDefault(v => v is not null);

    /// <summary>Last data of each set-only command, legacy (e.g. <c>54</c> → display speed) or category (<c>J2</c>); HEX ones as <c>0xNN</c> → hex.</summary>
    public IReadOnlyDictionary<string, string> Settings => _settings;

    /// <summary>The board clock: the time last set plus the time since.</summary>
    public DateTime Clock
    {
        get => _clockSetTo + _sinceClockSet.Elapsed;
        set { _clockSetTo = value; _sinceClockSet.Restart(); }
    }

    /// <summary>Afterimage delay before / after, "NN NN" (P1, B4 / B5).</summary>
    public string Fade { get; private set; } = "00 00";
    public Functions Function { get; private set; } = new(0, 0, 0, 4, 4, 4, 0, "00");
    /// <summary>Screen in pixels (H0 / legacy 40) and its layout.</summary>
    public (int H, int V, int Layout) Screen { get; private set; } = (128, 32, 0);
    /// <summary>Display signal string (H2), colour depth (H3: 0 = 8 colours … 3 = full colour), hub mode saved / applied (H8).</summary>
    public string Signal { get; private set; } = "";
    public int ColorDepth { get; private set; } = 2;
    public (int Saved, int Applied) Hub { get; private set; }
    /// <summary>Light level of the CdS sensor in % (a test may set it), manual brightness (0x44) and the brightness setup (0x48).</summary>
    public int CdsLevel { get; set; } = 50;
    public int Brightness { get; private set; } = 100;
    public byte[]? BrightnessSetup { get; private set; }
    /// <summary>Info text per section (ASCII <c>1/P00{ss}…</c> or HEX 0x96, 56 bytes a section).</summary>
    public IReadOnlyDictionary<int, InfoItem[]> InfoText => _infoText;
    private readonly ConcurrentDictionary<int, InfoItem[]> _infoText = new();
    /// <summary>DCV2 media id playing (V3) until stopped (V4).</summary>
    public string? PlayingId { get; private set; }
    public WwwRecord Www { get; private set; } = new(0, 0, 0, "", "");
    /// <summary>Size a web-screen image must have (littlefs, 512 KiB; XMODEM takes about a minute for it over TCP, so a test may lower it).</summary>
    public int WwwImageSize { get; set; } = 524_288;
    public string WwwVersion { get; private set; } = "";
    /// <summary>Result of the last firmware upload as the diagnostics report it (ota_res; null before any).</summary>
    public int? OtaResult { get; private set; }

    /// <summary>Answers an ASCII command; <paramref name="holdsMedia"/> tells whether the DCV2 store has a media id.</summary>
    public string AnswerAscii(string code, string data, Func<string, bool> holdsMedia)
    {
        if (char.IsAsciiDigit(code[0]) || code[0] == 'B' && char.IsAsciiDigit(code[1])) return AnswerLegacy(code, data);
        var version = Version;
        if (version is null || !version.MeetsMinimum(MinCategoryVersion) || code == "H2" && !version.MeetsMinimum(FirmwareVersion.MinH2Version))
            return "F3";
        bool read = data.Length == 0;
        switch (code)
        {
            case "K0":
                var stamp = Stamp(Clock);
                if (read) return new JsonObject { ["date"] = stamp[..6], ["time"] = stamp[7..], ["day"] = stamp[6] - '0' }.ToJsonString();
                return SetClock(data.StartsWith('{') && JsonNode.Parse(data) is { } k ? $"{k["date"]}0{k["time"]}" : data);
            case "P1": return read ? Fade : SetFade(data);
            case "P0":
                if (read) return BoardFunctionJson();
                if (JsonCommand.ParseP7Response(data) is { } p)
                    return SetFunction(p.Debug, [p.Fn10, p.Fn4, p.Baud232, p.BaudTtl, p.Baud485], p.Option);
                var f = data.Trim().Split(',');                             // " 02,INPUT,fn10,fn4,b232,bTtl,b485,option"
                return f.Length == 8 ? SetFunction(f[1], f[2..7].Select(int.Parse).ToArray(), f[7]) : "F1";
            case "H0":
                if (!read && data.StartsWith('{') && JsonNode.Parse(data) is { } s)
                    Screen = (s["h"]?.GetValue<int>() ?? Screen.H, s["v"]?.GetValue<int>() ?? Screen.V, s["layout"]?.GetValue<int>() ?? Screen.Layout);
                else if (!read && data.Length >= 10) Screen = (int.Parse(data[..4]), int.Parse(data[4..8]), int.Parse(data[8..10]));
                return JsonCommand.BuildH0Input(Screen.H, Screen.V, Screen.Layout);
            case "H2":
                if (!read) Signal = data.Trim();
                return Signal;
            case "H3":
                if (read) return $$"""{"depth":"{{ColorDepth}}"}""";
                if (data.Trim() is not ("0" or "1" or "2" or "3")) return "F1";
                ColorDepth = int.Parse(data);
                return "0";
            case "H8":
                if (read) return $$"""{"saved":{{Hub.Saved}},"applied":{{Hub.Applied}}}""";
                if (data.Trim() is not ("0" or "1")) return "F1";
                Hub = (int.Parse(data), int.Parse(data));                   // the board saves, reboots and runs the new mode
                return "0";
            case "?D": return Diagnostics();
            case "W4": return WwwJson();
            case "W5": return new JsonObject { ["ver"] = WwwVersion }.ToJsonString();
            case "V3":
                if (!holdsMedia(data.Trim())) return "F2";                  // not in the DCV2 store: refused
                PlayingId = data.Trim();
                return """{"play":1}""";
            case "V4":
                PlayingId = null;
                return """{"play":0}""";
            case LicenseCommand: return LicenseReply;
            case "R5": return "F";                                          // no unlock key is accepted
        }
        if (!SetOnly.Contains(code)) return "F3";
        _settings[code] = data;
        return "0";
    }

    private string AnswerLegacy(string code, string data)
    {
        switch (code)
        {
            case "81": return "0 " + FirmwareInfoLine;
            case "30": return SetClock(data.Trim());
            case "31": return Stamp(Clock);
            case "B4": return SetFade(data);
            case "B5": return Fade;
            case "B2":                                                      // " D,fn10,fn4,b232,bTtl,b485" (debug: one hex digit)
                var f = data.Trim().Split(',');
                if (f.Length != 6) return "F1";
                return SetFunction(((Function.Debug & 0xFFF0) | int.Parse(f[0], NumberStyles.HexNumber)).ToString("X4"),
                    f[1..].Select(int.Parse).ToArray(), Function.Option);
            case "B3":
                var b = Function;
                return $"{b.Debug & 0xF:X},{b.Fn10},{b.Fn4},{b.Baud232},{b.BaudTtl},{b.Baud485},{b.Address}";
            case "40":                                                      // rows, columns (2 digits each) and layout
                if (data.Length >= 5) Screen = (int.Parse(data[2..4]) * 16, int.Parse(data[..2]) * 16, int.Parse(data[4..]));
                break;
        }
        _settings[code] = data;
        return "0";
    }

    /// <summary>HEX commands that read or write the state: the reply data, or null for a status reply 0x00.</summary>
    public byte[]? AnswerHex(HexCommand cmd, byte[] data)
    {
        switch (cmd)
        {
            case HexCommand.ReadVersion or HexCommand.ReadVersionV5: return EncodingConverter.ToEucKr(FirmwareInfoLine);
            case HexCommand.ReadTime:                                       // BCD yy MM dd, day of week, HH mm ss
                var t = Clock;
                return [Bcd(t.Year % 100), Bcd(t.Month), Bcd(t.Day), (byte)t.DayOfWeek, Bcd(t.Hour), Bcd(t.Minute), Bcd(t.Second)];
            case HexCommand.SyncTime when data.Length >= 7:
                int D(int i) => (data[i] >> 4) * 10 + (data[i] & 0x0F);
                Clock = new DateTime(2000 + D(0), D(1), D(2), D(4), D(5), D(6));
                break;
            case HexCommand.SetScreenSize when data.Length >= 6 && data[5] == 0xF1:  // [bpp, rows, columns, layout, 0, 0xF1]
                Screen = (data[2] * 16, data[1] * 16, data[3]);
                break;
            case HexCommand.SetBrightness when data.Length > 0: Brightness = data[0]; break;
            case HexCommand.BrightnessContinuousLighting when data.Length >= 13:
                BrightnessSetup = data;                                     // [4 levels, 4 hours, mode, lux min/max, brightness min/max]
                if (data[8] == 0) Brightness = data[0];
                break;
            case HexCommand.BrightnessSunSensor:                            // [auto, sensor %, brightness %]
                return BrightnessSetup is { } s && s[8] == 1
                    ? [1, (byte)CdsLevel, (byte)(s[10] <= s[9] ? s[12] : s[11] + (Math.Clamp(CdsLevel, s[9], s[10]) - s[9]) * (s[12] - s[11]) / (s[10] - s[9]))]
                    : [0, (byte)CdsLevel, (byte)Brightness];
            case HexCommand.InfoMessage:
                for (int sec = 0; sec < data.Length / 56; sec++)            // 4 items of 14 bytes: font, x, y, colour, code (10 bytes EUC-KR)
                    _infoText[sec] = data.Skip(sec * 56).Take(56).Chunk(14).Where(item => item[0] != 0)
                        .Select(item => new InfoItem(item[3], EncodingConverter.EucKr.GetString(item, 4, 10).TrimEnd('\0'))).ToArray();
                break;
        }
        _settings[$"0x{(byte)cmd:X2}"] = Convert.ToHexString(data);
        return null;
    }

    /// <summary>The board's info-text sections (0..3, as many as the program's info-text window edits).</summary>
    public const int InfoSections = 4;

    /// <summary>
    /// ASCII info text <c>1/P00{section}/X…/Y…/F…/C{colour}{code}…</c> (page 00 is the info text, not a page message):
    /// kept per section as its colour / code items; null when the body is no info text, false for a section the board
    /// does not have.
    /// </summary>
    public bool? TryKeepInfoText(string body)
    {
        if (!body.StartsWith("1/P00", StringComparison.Ordinal) || body.Length < 7 || !int.TryParse(body[5..7], out int section)) return null;
        if (section >= InfoSections) return false;
        _infoText[section] = InfoItemPattern().Matches(body).Select(m => new InfoItem(m.Groups[1].Value[0] - '0', m.Groups[2].Value)).ToArray();
        return true;
    }

    /// <summary>A finished XMODEM upload: firmware (.bin header "DBFW", label at 8..71 with the version) or web-screen image.</summary>
    public void Uploaded(bool firmware, byte[] file)
    {
        var started = Stopwatch.StartNew();
        if (firmware)
        {
            var label = file.Length >= 72 && file.AsSpan(0, 4).SequenceEqual("DBFW"u8)
                ? Encoding.ASCII.GetString(file, 8, 64).Split('\0')[0] : "";
            var version = Tokens(label).FirstOrDefault(t => t[0] is 'V' or 'v' && FirmwareVersion.TryParse(t) is not null);
            OtaResult = version is null ? 2 : 1;                            // 2 = verification failed
            if (version is not null)
                FirmwareInfoLine = string.Join(' ', Tokens(FirmwareInfoLine).Select(t => FirmwareVersion.TryParse(t) is not null ? version : t));
            return;
        }
        var sha = Convert.ToHexString(SHA256.HashData(file))[..16].ToLowerInvariant();
        int res = file.Length != WwwImageSize ? -11 : file.AsSpan(0, 64).IndexOf("littlefs"u8) < 0 ? -12 : 1;
        if (res == 1) WwwVersion = WwwVersionPattern().Match(Encoding.Latin1.GetString(file)).Groups[1].Value;
        Www = new WwwRecord(res, started.ElapsedMilliseconds, file.Length, sha, res == 1 ? sha : Www.Img);
    }

    private string SetClock(string yyMMddDHHmmss)
    {
        if (yyMMddDHHmmss.Length < 13 || !DateTime.TryParseExact(yyMMddDHHmmss[..6] + yyMMddDHHmmss[7..13], "yyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            return "F1";
        Clock = t;
        return "0";
    }

    private string SetFade(string data)
    {
        var parts = data.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !parts.All(p => int.TryParse(p, out int v) && v is >= 0 and <= 99)) return "F1";
        Fade = string.Join(' ', parts);
        return "0";
    }

    private string SetFunction(string debugHex, int[] values, string option)
    {
        Function = new Functions(int.Parse(debugHex, NumberStyles.HexNumber), values[0], values[1], values[2], values[3], values[4],
            Function.Address, option.Trim());
        return "0";
    }

    private string BoardFunctionJson()
    {
        var b = Function;
        return new JsonObject
        {
            ["version"] = 2, ["debug"] = b.Debug.ToString("X4"), ["fn10"] = b.Fn10, ["fn4"] = b.Fn4, ["baud232"] = b.Baud232,
            ["baudTtl"] = b.BaudTtl, ["baud485"] = b.Baud485, ["address"] = b.Address, ["option"] = b.Option,
        }.ToJsonString();
    }

    private string Diagnostics()
    {
        var line = Tokens(FirmwareInfoLine).ToArray();
        var json = new JsonObject
        {
            ["v"] = Version?.ToString(), ["board"] = line.FirstOrDefault(t => BoardModel.TryParse(t) is not null),
            ["w"] = Screen.H, ["h"] = Screen.V, ["cf"] = line.FirstOrDefault(t => ColorToken().IsMatch(t)), ["up"] = (long)_up.Elapsed.TotalSeconds,
        };
        if (OtaResult is { } ota)
        {
            json["ota_off"] = OtaOffset;
            json["ota_res"] = ota;
        }
        return json.ToJsonString();
    }

    private string WwwJson() =>
        new JsonObject { ["res"] = Www.Res, ["ms"] = Www.Ms, ["size"] = Www.Size, ["sha"] = Www.Sha, ["img"] = Www.Img }.ToJsonString();

    /// <summary>yyMMdd, day of the week (0 = Sunday), HHmmss.</summary>
    private static string Stamp(DateTime t) =>
        t.ToString("yyMMdd", CultureInfo.InvariantCulture) + (int)t.DayOfWeek + t.ToString("HHmmss", CultureInfo.InvariantCulture);

    private static byte Bcd(int v) => (byte)(v / 10 * 16 + v % 10);

    private static IEnumerable<string> Tokens(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    [GeneratedRegex(@"/C(\d)(.*?)(?=/C\d|$)")]
    private static partial Regex InfoItemPattern();

    [GeneratedRegex("\"www_ver\"\\s*:\\s*\"([^\"]*)\"")]
    private static partial Regex WwwVersionPattern();

    [GeneratedRegex(@"^\d{2}[A-Za-z]$")]
    private static partial Regex ColorToken();
}
