using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DalnoDex.Desktop.Services.Transfer;
using DibdProtocol.Codec;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 펌웨어: 정보 읽기(ASCII 81 / HEX ReadVersion), 빌드 시각, 보드가 알려 주는 라이선스 상태(표시만), .bin 헤더 해석,
/// 펌웨어·웹 화면(www_fs) 이미지 업로드(SFU/CFU Xmodem).
/// 업로드 = 전송 세션 위에서 시작 명령(HEX) → 보드가 'C' → XMODEM-1K(<see cref="XmodemSender"/>).
/// 프로그램에 적혀 있지 않은 값은 가장 단순한 규칙으로 정했다(각 자리에 "정함"이라고 적음).
/// </summary>
public partial class FirmwareService
{
    /// <summary>정함: 펌웨어 업로드 시작 — 데이터 [종류 1B, 크기 u32 LE]. 0x9E 곁의 빈 번호.</summary>
    internal const HexCommand FirmwareUploadStart = (HexCommand)0x9D;

    /// <summary>웹 화면 이미지 전송(WwwImageViewModel: "0x9E") — 데이터 [크기 u32 LE].</summary>
    internal const HexCommand WwwImageUploadStart = (HexCommand)0x9E;

    /// <summary>정함: 라이선스 조회 카테고리 명령. 응답 JSON {"licensed":true|false(또는 1|0),"anchor":"…","class":"P4"}.</summary>
    public const string LicenseQueryCommand = "M5";

    /// <summary>정함: .bin 헤더 — "DBFW", [4] 파일 종류, [5] 보드 종류 ID, [6..7] 예약, [8..71] 라벨(NUL 채움).</summary>
    public static ReadOnlySpan<byte> BinMagic => "DBFW"u8;
    /// <summary>
    /// 4 magic bytes, 1 file type byte, 1 board type ID byte, 2 reserved bytes and 64 label bytes
    /// add up to 72.
    /// </summary>
    public const int BinHeaderSize = 72;

    /// <summary>보드 종류 ID 240 = 모든 보드용(모델 검사 생략).</summary>
    public const int AnyBoardTypeId = 240;

    /// <summary>
    /// Time allowed from the start command until the board replies with 'C'. Data blocks use
    /// blockTimeout instead.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);

    private readonly MessageService _messageService;
    private readonly ConnectionService _connectionService;
    private readonly SettingService _settingService;
    private readonly TransferSessionService _sessionService;
    private readonly LogService _log;

    public FirmwareService(MessageService messageService, ConnectionService connectionService, SettingService settingService,
        TransferSessionService sessionService, LogService log)
    {
        _messageService = messageService;
        _connectionService = connectionService;
        _settingService = settingService;
        _sessionService = sessionService;
        _log = log;
    }

    // ─── 읽기 ───

    /// <summary>
    /// 펌웨어 정보 줄(예: <c>0 DB520 V4.1.5 16C</c>). 응답이 없으면 null. 읽은 버전·모델·색 토큰은 연결 캐시에 넣는다.
    /// <paramref name="retryOnDiagnosticAck"/>: 재부팅 직후처럼 정보 대신 빈 확인(ACK)만 오면 두 번 더 묻는다.
    /// </summary>
    public async Task<string?> ReadFirmwareInfoAsync(bool isAscii, CancellationToken ct = default, bool retryOnDiagnosticAck = false)
    {
        // With the retry flag there are up to three reads, with two re-asks 500 ms apart. A null
        // read (no response) ends the loop at once without retrying.
        int attempts = retryOnDiagnosticAck ? 3 : 1;
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            string? line = await ReadInfoLineAsync(isAscii, ct).ConfigureAwait(false);
            if (line is null) return null;
            // Empty lines and ACK-only bodies are neither cached nor returned.
            if (line.Length > 0 && !IsDiagnosticAck(line))
            {
                CacheDetected(line);
                return line;
            }
            if (attempt < attempts)
            {
                _log.Debug($"펌웨어 정보 대신 확인 응답(\"{line}\") — 다시 묻습니다 {attempt}/{attempts - 1}");
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }
        // Reached only when every attempt returned an ACK or an empty line, so the caller gets the
        // same null as for no response.
        return null;
    }

    private async Task<string?> ReadInfoLineAsync(bool isAscii, CancellationToken ct)
    {
        if (isAscii)
        {
            var r = await _messageService.SendAsciiAsync(MessageService.FirmwareInfoCommand, "", ct: ct, txLabel: "펌웨어 정보").ConfigureAwait(false);
            // Result and Data are joined before trimming, because the info line may be split
            // across both fields.
            return r.IsSuccess ? (r.Value!.Result + r.Value.Data).Trim() : null;
        }
        var h = await _messageService.SendHexAsync(HexCommand.ReadVersion, [], ct).ConfigureAwait(false);
        // Trims NUL padding and spaces from both ends of the EUC-KR text.
        return h.IsSuccess ? EncodingConverter.EucKr.GetString(h.Value!.Data).Trim('\0', ' ') : null;
    }

    /// <summary>정보 대신 온 짧은 확인 응답("0", "O", 0x11 등)인지 — 버전 토큰이 없고 ACK로 읽히는 본문.</summary>
    private static bool IsDiagnosticAck(string line) =>
        ExtractVersion(line) is null && AsciiAck.Classify(line, out _) == AsciiAckKind.Success;

    private void CacheDetected(string line)
    {
        // Each value is stored only if it parses. A missing token means its setter is not called
        // at all.
        if (FirmwareVersion.TryParse(ExtractVersion(line)) is { } v) _connectionService.SetDetectedFirmwareVersion(v);
        if (BoardModel.TryParse(ExtractModel(line)) is { } m) _connectionService.SetDetectedBoardModel(m);
        if (ExtractColorToken(line) is { } c) _connectionService.SetDetectedBoardColorToken(c);
    }

    /// <summary>
    /// 빌드 시각 — HEX ReadVersionV5(0x6B) 응답 글에서 <c>yyyy-MM-dd HH:mm[:ss]</c>를 찾는다(정함). 없거나 응답이 없으면 null.
    /// </summary>
    public async Task<(DateTime Time, string Text)?> ReadBuildTimeAsync(CancellationToken ct = default)
    {
        var r = await _messageService.SendHexAsync(HexCommand.ReadVersionV5, [], ct).ConfigureAwait(false);
        // A StatusResponse means the board answered with a status frame instead of version text.
        if (!r.IsSuccess || r.Value!.Cmd == HexCommand.StatusResponse) return null;
        var m = BuildTimePattern().Match(EncodingConverter.EucKr.GetString(r.Value.Data));
        // The pattern is unanchored, so the first date-like run anywhere in the text is used. An
        // impossible date, such as month 13, yields null.
        if (!m.Success || !DateTime.TryParse(m.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return null;
        return (time, m.Value);
    }

    /// <summary>
    /// 보드가 알려 주는 라이선스 상태. 보드가 명령을 모르거나(F/F3, 비P4) 응답이 JSON이 아니면 null("해당 없음").
    /// 여기서는 보드의 답을 옮길 뿐 아무것도 판정하거나 풀지 않는다.
    /// </summary>
    public async Task<LicenseStatus?> ReadLicenseStatusAsync(CancellationToken ct = default)
    {
        var r = await _messageService.SendAsciiCategoryAsync(LicenseQueryCommand, "", ct, category: "라이선스 조회", quiet: true).ConfigureAwait(false);
        if (!r.IsSuccess || MessageService.IsCategoryUnsupported(r.Value!) || !r.Value!.IsJson) return null;
        var f = r.Value.Json.Fields;
        if (!f.TryGetValue("licensed", out var lic)) return null;
        // Only JSON true or a non-zero integer counts as licensed. False, 0, strings and
        // non-integer numbers all give false. A missing "licensed" key gives null rather than
        // false.
        bool licensed = lic.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => lic.TryGetInt32(out int n) && n != 0,
            _ => false,
        };
        return new LicenseStatus(licensed, Text(f, "anchor"), Text(f, "class"));
    }

    /// <summary>
    /// A missing key becomes "". A JSON string yields its text without quotes.
    /// </summary>
    private static string Text(IReadOnlyDictionary<string, JsonElement> f, string key) =>
        f.TryGetValue(key, out var v) ? v.ToString() : "";

    // ─── .bin 헤더 ───

    /// <summary>.bin 헤더 → (파일 종류, 보드 종류 ID, 라벨). 인식 못 하면 파일 종류 -1.</summary>
    public (int fileType, int boardTypeId, string label) ParseBinHeader(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var header = new byte[BinHeaderSize];
            // Only the first 72 bytes are read. A shorter file yields -1 without throwing.
            return fs.ReadAtLeast(header, BinHeaderSize, throwOnEndOfStream: false) == BinHeaderSize
                ? ParseBinHeader(header)
                : (-1, 0, "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"펌웨어 파일 읽기 실패: {path} — {ex.Message}");
            return (-1, 0, "");
        }
    }

    internal static (int fileType, int boardTypeId, string label) ParseBinHeader(ReadOnlySpan<byte> header)
    {
        // A failed magic check is the only source of -1. Because header[4] is 0..255, a valid
        // header never reports -1.
        if (header.Length < BinHeaderSize || !header[..4].SequenceEqual(BinMagic)) return (-1, 0, "");
        var labelBytes = header[8..BinHeaderSize];
        int end = labelBytes.IndexOf((byte)0);
        // The label ends at the first NUL, or runs all 64 bytes when there is none. Non-ASCII
        // bytes decode as '?'.
        string label = Encoding.ASCII.GetString(end >= 0 ? labelBytes[..end] : labelBytes).Trim();
        return (header[4], header[5], label);
    }

    // ─── 업로드 ───

    /// <summary>펌웨어 파일 전송(SFU/CFU Xmodem). 헤더를 인식하지 못하면 아무것도 보내지 않고 <see cref="InvalidDataException"/>.</summary>
    public async Task UploadFirmwareAsync(string path, int firmwareKind, IProgress<double> progress, CancellationToken ct, Action<string> status)
    {
        var data = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        var (fileType, _, label) = ParseBinHeader(data);
        if (fileType < 0) throw new InvalidDataException("펌웨어 파일 헤더를 인식할 수 없습니다 — 전송하지 않습니다.");
        // The caller's chosen kind must equal header byte 4. A mismatch aborts before any session
        // is opened.
        if (firmwareKind != fileType)
            throw new InvalidDataException($"펌웨어 종류({firmwareKind})가 파일 헤더({fileType})와 다릅니다 — 파일을 다시 선택하세요.");
        _log.Info($"펌웨어 업로드 시작: {Path.GetFileName(path)} ({data.Length:N0}B, 종류={fileType}, {label})");
        // The start data is 5 bytes: the file type followed by the total file length as a
        // little-endian u32. The whole file is sent, header included.
        await UploadAsync(FirmwareUploadStart, [(byte)fileType, .. SizeBytes(data.Length)], data, "펌웨어", progress, status, ct).ConfigureAwait(false);
    }

    /// <summary>웹 화면 이미지(www_fs*.bin, 512KB littlefs) 전송.</summary>
    public async Task UploadWwwImageAsync(string path, IProgress<double> progress, CancellationToken ct, Action<string> status)
    {
        var data = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        _log.Info($"웹 화면 이미지 업로드 시작: {Path.GetFileName(path)} ({data.Length:N0}B)");
        // There is no header check here; any file is sent with a 4-byte size prefix.
        await UploadAsync(WwwImageUploadStart, SizeBytes(data.Length), data, "웹 화면 이미지", progress, status, ct).ConfigureAwait(false);
    }

    private async Task UploadAsync(HexCommand startCmd, byte[] startData, byte[] data, string what,
        IProgress<double> progress, Action<string> status, CancellationToken ct)
    {
        var settings = _settingService.Current;
        // The address is 0 unless RS-485 is selected.
        byte address = settings.IsRs485 ? (byte)settings.Rs485AddrNum : (byte)0;
        // Never below 2000 ms. A latency setting of 500 gives 2000, and 3500 gives 3500.
        var blockTimeout = TimeSpan.FromMilliseconds(Math.Max(settings.ResponseLatencyMs, 2000));

        // The session is disposed on every exit, including the throws below.
        await using var session = _sessionService.CreateSession();
        await session.BeginAsync(ct).ConfigureAwait(false);
        status?.Invoke($"{what} 전송 준비 중…");
        progress?.Report(0);

        var start = await session.SendRawAsync(PacketBuilder.BuildHex(address, startCmd, startData), AckPolicy.Optional, StartTimeout, ct).ConfigureAwait(false);
        // Only a status frame whose first data byte is non-zero counts as a refusal. Status 0 or
        // any other reply falls through to the 'C' check.
        if (PacketParser.ParseHex(start) is { Cmd: HexCommand.StatusResponse, Data: [var st, ..] } && st != 0)
            throw new IOException($"전광판이 {what} 전송을 거부했습니다(status=0x{st:X2}).");
        // The 'C' may appear anywhere in the raw reply bytes, not only as the first byte.
        if (Array.IndexOf(start, XmodemSender.CrcRequest) < 0)
            throw new IOException($"전광판이 {what} 수신 준비 응답('C')을 보내지 않았습니다 — 연결과 펌웨어 지원 여부를 확인하세요.");

        await XmodemSender.SendAsync((packet, token) => session.SendRawAsync(packet, AckPolicy.Optional, blockTimeout, token),
            data, progress, status, ct).ConfigureAwait(false);
        status?.Invoke($"{what} 전송 완료");
        _log.Info($"{what} 전송 완료: {data.Length:N0}B");
    }

    /// <summary>
    /// Little-endian u32; for example, 524288 (512 KB) becomes 00 00 08 00.
    /// </summary>
    private static byte[] SizeBytes(int n) => [(byte)n, (byte)(n >> 8), (byte)(n >> 16), (byte)(n >> 24)];

    // ─── 정적 도우미 ───

    /// <summary>화면 표시용: 정보 줄 + (있으면) 빌드 시각.</summary>
    public static string FormatFirmwareInfo(string info, string? buildTime) =>
        string.IsNullOrWhiteSpace(buildTime) ? info.Trim() : $"{info.Trim()} (빌드 {buildTime.Trim()})";

    /// <summary>모델 id(예: DB520, PD318SE) — 보드 정보 줄과 파일 라벨 모두에 쓴다.</summary>
    public static string? ExtractModel(string info) =>
        Tokens(info).FirstOrDefault(t => !VersionPattern().IsMatch(t) && !MessageService.ColorTokenPattern().IsMatch(t) && !GenerationPattern().IsMatch(t)
            && BoardModel.TryParse(t) is not null);

    /// <summary>색 토큰("16C", "24C", "08B" …), 대문자로.</summary>
    public static string? ExtractColorToken(string info) =>
        Tokens(info).FirstOrDefault(t => MessageService.ColorTokenPattern().IsMatch(t))?.ToUpperInvariant();

    /// <summary>버전 토큰("V4.1.5").</summary>
    public static string? ExtractVersion(string info) =>
        Tokens(info).FirstOrDefault(t => VersionPattern().IsMatch(t) && FirmwareVersion.TryParse(t) is not null);

    /// <summary>보드 굽기 세대: 정보 줄의 단독 토큰 "e"(새 세대) 또는 "v1"/"v2"(옛 세대). 없으면 모름(null).</summary>
    public static string? ExtractBoardGeneration(string info) =>
        Tokens(info).FirstOrDefault(t => t == "e" || GenerationPattern().IsMatch(t))?.ToLowerInvariant();

    /// <summary>파일 세대: 라벨의 "_legacy_v1/v2" → "v1"/"v2", 세대 토큰이 있으면 그것, 그 밖의 표준 파일은 "e".</summary>
    public static string? ExtractFileGeneration(string info)
    {
        // Null or blank input gives null. Any other text always gives a generation, with "e" as
        // the default.
        if (string.IsNullOrWhiteSpace(info)) return null;
        var legacy = LegacyPattern().Match(info);
        return legacy.Success ? legacy.Groups[1].Value.ToLowerInvariant() : ExtractBoardGeneration(info) ?? "e";
    }

    /// <summary>
    /// '_' is a separator, so "x_legacy_v1" also yields the token "v1". Null input gives no tokens.
    /// </summary>
    private static IEnumerable<string> Tokens(string? info) =>
        (info ?? "").Split([' ', ',', '_', '/', '\t', '|', '(', ')'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Accepts two or three numeric parts, such as "V4.1" or "v4.1.5", but not "V4".
    /// </summary>
    [GeneratedRegex(@"^[Vv]\d+\.\d+(\.\d+)?$")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Matches only "v1" and "v2", in either case. The new-generation "e" is matched by exact
    /// comparison, so "E" is not recognized.
    /// </summary>
    [GeneratedRegex(@"^[vV][12]$")]
    private static partial Regex GenerationPattern();

    [GeneratedRegex(@"_legacy_(v\d)", RegexOptions.IgnoreCase)]
    private static partial Regex LegacyPattern();

    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}(:\d{2})?")]
    private static partial Regex BuildTimePattern();
}
