using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services.Transfer;
using DibdProtocol.Codec;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 현재 링크(<see cref="ConnectionService.GetCurrentTransport"/>)로 보드와 주고받는 명령 창구.
/// HEX = <see cref="PacketBuilder.BuildHex"/> / <see cref="PacketParser.ParseHex"/>, ASCII = <c>![AA{type}{data}!]</c> /
/// <see cref="PacketParser.ParseAscii"/>. 주소 AA는 RS485일 때 설정 주소, 아니면 0.
/// 결과: 응답이 오면 성공(내용 판정은 호출자 몫), 응답 없음·링크 오류는 실패. 실패 문구가 <see cref="NoResponseError"/>로
/// 시작하면 명령은 선로에 나갔으나 응답이 없었던 것이다(<see cref="ClassifyFromSendFailure"/>).
/// 연결 뒤 펌웨어 웜업 프로브(펌웨어 정보 줄)로 ConnectionService의 버전·모델·색 토큰 캐시를 채우고, 그 캐시로
/// 신(카테고리)/구(legacy) 명령을 고른다.
/// </summary>
public partial class MessageService
{
    /// <summary>
    /// ExchangeAsync appends the wait, for example "응답 없음 (300ms)", so classification matches by
    /// ordinal prefix only.
    /// </summary>
    public const string NoResponseError = "응답 없음";

    /// <summary>
    /// 두 글자 카테고리 명령을 쓰는 첫 펌웨어. 프로그램이 버전을 적어 둔 카테고리 명령은 M9(V3.6.1+)뿐이라 같은 버전을 쓴다.
    /// 버전을 모르면(프로브 실패) 카테고리를 먼저 보내고 거부되면 legacy로 다시 보낸다.
    /// </summary>
    public static readonly FirmwareVersion MinCategoryVersion = new(3, 6, 1);

    /// <summary>소프트 공장 초기화(M9): "V3.6.1 이상 펌웨어에서만 가능" (MainWindow 문구).</summary>
    public static readonly FirmwareVersion MinM9Version = new(3, 6, 1);

    /// <summary>펌웨어 정보 줄 읽기(legacy ASCII, AsciiMessageViewModel의 '펌웨어 읽기'와 같은 명령).</summary>
    public const string FirmwareInfoCommand = "81";

    /// <summary>강력 공장 초기화 명령 — 저장소에 이름이 없어 고른 값(HEX ResetMode 0x45와 같은 번호의 legacy ASCII).</summary>
    public const string HardResetCommand = "45";

    public const string SoftResetCommand = "M9";

    private readonly ConnectionService _connection;
    private readonly SettingService _settings;
    private readonly LogService _log;

    public MessageService(ConnectionService connection, SettingService settings, LogService log, TransferSessionService sessions)
    {
        _connection = connection;
        _settings = settings;
        _log = log;
        sessions.SessionEnded += RestoreLinkAfterSession;
    }

    /// <summary>
    /// 전송 세션은 끝날 때 링크를 끊는다(TransferSession.DisposeAsync). 사용자가 연결해 둔 그 링크였으면 곧바로 다시 잇는다 —
    /// 다시 잇는 동안 링크가 다음 명령을 기다리게 하므로(한 번에 한 교환) 세션 뒤의 명령이 그대로 나간다.
    /// </summary>
    private async void RestoreLinkAfterSession()
    {
        var s = _settings.Current;
        // Reconnect only when the link is down and was last applied to the same endpoint as the
        // current settings; a link the user has since changed is left alone.
        if (_connection.IsConnected || _connection.AppliedTargetSignature != ConnectionService.BuildEndpointSignature(s)) return;
        // Nothing awaits an async void handler, so a connect failure has to be caught and logged
        // here or it would go unobserved.
        try
        {
            await _connection.GetCurrentTransport().ConnectAsync(ConnectionInfoFactory.Create(s)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn($"전송 뒤 다시 연결 실패: {ex.Message}");
        }
    }

    // ─── HEX ───

    /// <summary>HEX 명령 한 번. 응답 프레임이 상태 응답(0x5B)이고 상태가 0이 아니면 실패.</summary>
    public async Task<Result<HexParsedResponse>> SendHexAsync(HexCommand cmd, byte[] data, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        // A null data is sent as an empty payload.
        var frame = PacketBuilder.BuildHex(Address(_settings.Current), cmd, data ?? []);
        _log.Debug($"TX: HEX 0x{(byte)cmd:X2} {cmd} ({(data ?? []).Length}B) {Dump(frame)}");
        var reply = await ExchangeAsync(frame, timeout, ct).ConfigureAwait(false);
        if (!reply.IsSuccess)
        {
            _log.Warn($"[FAIL] HEX 0x{(byte)cmd:X2} {cmd}: {reply.Error}");
            return Result<HexParsedResponse>.Failure(reply.Error!);
        }
        _log.Debug($"RX: {Dump(reply.Value!)}");
        var parsed = PacketParser.ParseHex(reply.Value!);
        if (parsed is null)
            return Result<HexParsedResponse>.Failure($"응답 해석 실패: {Dump(reply.Value!)}");
        // Only a status frame with a nonzero first byte fails; an empty status payload or any
        // other command counts as success.
        if (parsed.Cmd == HexCommand.StatusResponse && parsed.Data.Length > 0 && parsed.Data[0] != 0)
            return Result<HexParsedResponse>.Failure(ScheduleTransferService.DescribeLegacyStatus(parsed.Data[0]));
        return Result<HexParsedResponse>.Success(parsed);
    }

    // ─── ASCII ───

    /// <param name="noReply">응답을 기다리지 않고 보내기만 한다(성공 = 보냄).</param>
    public Task<Result<AsciiParsedResponse>> SendAsciiAsync(string msgType, string data, AsciiEncoding encoding = AsciiEncoding.EucKr,
        CancellationToken ct = default, TimeSpan? timeout = null, bool showFailPopup = false, string? txLabel = null, bool noReply = false)
    {
        var s = _settings.Current;
        // With EUC-KR the data string goes in as text; with other encodings the data field is
        // empty and the encoded bytes carry the text. The log line always shows the unencoded
        // text.
        return SendAsciiCoreAsync(() => encoding == AsciiEncoding.EucKr
                ? PacketBuilder.BuildAscii(Address(s), msgType, data)
                : PacketBuilder.BuildAscii(Address(s), msgType, "", Encode(data, encoding)),
            () => PacketBuilder.BuildAsciiText(Address(s), msgType, data),
            msgType, txLabel ?? msgType, timeout, showFailPopup, noReply, acceptAck: false, quiet: false, ct);
    }

    /// <param name="acceptAck">쓰기 명령: 패킷 없이 ACK(0x11)만 오면 그것을 응답으로 삼는다(Result = "\u0011").</param>
    /// <param name="quiet">주기 조회 등: TX/RX·실패를 Debug로만 남긴다.</param>
    public async Task<Result<AsciiCategoryResult>> SendAsciiCategoryAsync(string msgType, string data, CancellationToken ct = default,
        TimeSpan? timeout = null, bool showFailPopup = false, string? category = null, string? rawPacketDisplayOverride = null,
        bool noReply = false, bool acceptAck = false, bool quiet = false)
    {
        var s = _settings.Current;
        var r = await SendAsciiCoreAsync(() => PacketBuilder.BuildAscii(Address(s), msgType, data),
            () => rawPacketDisplayOverride is null
                ? PacketBuilder.BuildAsciiText(Address(s), msgType, data)
                : $"{PacketBuilder.BuildAsciiText(Address(s), msgType, data)} (구 {rawPacketDisplayOverride})",
            msgType, category ?? msgType, timeout, showFailPopup, noReply, acceptAck, quiet, ct).ConfigureAwait(false);
        return r.IsSuccess
            ? Result<AsciiCategoryResult>.Success(new AsciiCategoryResult(r.Value!, IsNetwork(s.ConnectType)))
            : Result<AsciiCategoryResult>.Failure(r.Error!);
    }

    /// <summary>속성부는 ASCII, 문구부는 이미 인코딩된 바이트(UTF-16BE/UTF-8)인 메시지.</summary>
    public Task<Result<AsciiParsedResponse>> SendAsciiMixedAsync(string msgType, string attr, byte[] messageBytes,
        CancellationToken ct = default, string? messageText = null)
    {
        var s = _settings.Current;
        return SendAsciiCoreAsync(() => PacketBuilder.BuildAscii(Address(s), msgType, attr, messageBytes),
            () => messageText ?? PacketBuilder.BuildAsciiText(Address(s), msgType, $"{attr}<{messageBytes.Length}B>"),
            msgType, "ASCII 혼합", null, false, false, false, false, ct);
    }

    /// <summary>사용자가 입력한 패킷을 그대로(선택한 인코딩으로) 보낸다.</summary>
    public Task<Result<AsciiParsedResponse>> SendAsciiRawAsync(string packet, AsciiEncoding encoding, CancellationToken ct = default)
    {
        // This needs the start marker and at least 6 characters; "![00M9!]" gives inner "00M9!]"
        // and msgType "M9". Anything shorter leaves msgType empty, but the packet is still sent.
        var inner = packet.StartsWith(PacketBuilder.AsciiStart) && packet.Length >= 6 ? packet[2..] : "";
        var msgType = inner.Length >= 4 ? inner[2..4] : "";
        return SendAsciiCoreAsync(() => Encode(packet, encoding), () => packet, msgType, "ASCII 직접", null, false, false, false, false, ct);
    }

    /// <summary>구 명령 패킷의 표시 문자열 — 신 명령 TX 로그에 함께 보여 준다.</summary>
    public string BuildAsciiPacketDisplay(string msgType, string data) =>
        PacketBuilder.BuildAsciiText(Address(_settings.Current), msgType, data);

    private async Task<Result<AsciiParsedResponse>> SendAsciiCoreAsync(Func<byte[]> build, Func<string> display, string msgType,
        string label, TimeSpan? timeout, bool showFailPopup, bool noReply, bool acceptAck, bool quiet, CancellationToken ct)
    {
        // Quiet callers such as periodic polls log TX and RX at Debug level, so they do not flood
        // the Info log.
        Action<string> trace = quiet ? _log.Debug : _log.Info;
        Result<AsciiParsedResponse> fail;
        try
        {
            // Building runs inside the try, so a range error from the packet builder becomes a
            // failed Result instead of an exception.
            var packet = build();
            trace($"TX[{label}]: {display()}");
            if (noReply)
            {
                var sent = await SendOnlyAsync(packet, ct).ConfigureAwait(false);
                // For send-only calls success means the bytes were handed to the transport; the
                // empty response only echoes msgType.
                if (sent is null) return Result<AsciiParsedResponse>.Success(new AsciiParsedResponse(msgType, "", ""));
                fail = Result<AsciiParsedResponse>.Failure(sent);
            }
            else
            {
                var reply = await ExchangeAsync(packet, timeout, ct).ConfigureAwait(false);
                if (reply.IsSuccess)
                {
                    var bytes = reply.Value!;
                    var parsed = PacketParser.ParseAscii(bytes)
                        ?? (acceptAck && bytes[0] == AsciiAck.AckByte ? new AsciiParsedResponse(msgType, "\u0011", "") : null);
                    if (parsed is not null)
                    {
                        // The RX log always decodes the reply as EUC-KR, whatever encoding was
                        // used to send.
                        trace($"RX[{label}]: {EncodingConverter.EucKr.GetString(bytes)}");
                        return Result<AsciiParsedResponse>.Success(parsed);
                    }
                    fail = Result<AsciiParsedResponse>.Failure($"응답 해석 실패: {Dump(bytes)}");
                }
                else
                {
                    fail = Result<AsciiParsedResponse>.Failure(reply.Error!);
                }
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            fail = Result<AsciiParsedResponse>.Failure($"패킷을 만들 수 없습니다: {ex.Message}");
        }

        // Every failure path (no reply, parse failure, build error, send-only error) ends here;
        // cancellation is not caught, so it skips this logging.
        if (quiet) _log.Debug($"[FAIL] {label}: {fail.Error}");
        else _log.Warn($"[FAIL] {label}: {fail.Error}");
        if (showFailPopup) ShowFailToast($"{label} 전송 실패: {fail.Error}");
        return fail;
    }

    // ─── 신/구 폴백 ───

    /// <summary>
    /// 카테고리 명령(예: J2)을 먼저 보내고, 미지원('F'/'F3')·실패면 legacy 명령(예: 54)을 <paramref name="legacyData"/> ?? data로 보낸다.
    /// 펌웨어가 카테고리 명령 이전 버전이면 바로 legacy. 응답이 오면 성공(내용은 <see cref="DispatchedResponse"/>로 판정).
    /// </summary>
    public async Task<Result<DispatchedResponse>> SendCommandWithFallbackAsync(ConnectionService conn, string categoryMsgType,
        string legacyMsgType, string data, string? legacyData = null, CancellationToken ct = default, string? loggingLabel = null)
    {
        var label = string.IsNullOrEmpty(loggingLabel) ? categoryMsgType : loggingLabel;
        await EnsureFirmwareCacheForReadAsync(conn, ct).ConfigureAwait(false);
        // An unknown version also takes the category path; legacy is skipped only when a detected
        // version is below MinCategoryVersion.
        if (ShouldUseCategoryCommand(conn))
        {
            var cat = await SendAsciiCategoryAsync(categoryMsgType, data, ct, category: label,
                rawPacketDisplayOverride: BuildAsciiPacketDisplay(legacyMsgType, legacyData ?? data)).ConfigureAwait(false);
            // A link error or timeout on the category command also falls back, so the worst case
            // is two full timeouts.
            if (cat.IsSuccess && !IsCategoryUnsupported(cat.Value!))
                return Result<DispatchedResponse>.Success(new DispatchedResponse(DispatchProtocol.Category, cat.Value));
            _log.Debug($"신 거부 → 구 재전송: {categoryMsgType} {(cat.IsSuccess ? "미지원('F')" : cat.Error)} → legacy {legacyMsgType}");
        }
        return await SendLegacyAsync(legacyMsgType, legacyData ?? data, label, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 세 단계: 카테고리 명령에 CJSON 본문 → (미지원·거부·무응답이면) 같은 명령에 위치형 ASCII → (미지원·무응답이면) legacy 명령.
    /// </summary>
    public async Task<Result<DispatchedResponse>> SendCjsonCommandWithFallbackAsync(ConnectionService conn, string msgType, string jsonInput,
        string asciiData, string legacyMsgType, string? legacyData, CancellationToken ct = default, string? category = null)
    {
        var label = string.IsNullOrEmpty(category) ? msgType : category;
        await EnsureFirmwareCacheForReadAsync(conn, ct).ConfigureAwait(false);
        if (ShouldUseCategoryCommand(conn))
        {
            var json = await SendAsciiCategoryAsync(msgType, jsonInput, ct, category: $"{label}(CJSON)").ConfigureAwait(false);
            // CJSON also falls back when the board rejects it (Failure or RejectedAuth). The
            // positional step below falls back only on unsupported or failure, and a rejected
            // positional reply is returned as success.
            if (json.IsSuccess && !IsCategoryUnsupported(json.Value!) && !IsRejected(json.Value!))
                return Result<DispatchedResponse>.Success(new DispatchedResponse(DispatchProtocol.Category, json.Value));
            _log.Debug($"CJSON 거부 → 위치형 재전송: {msgType} {(json.IsSuccess ? Body(json.Value!.Parsed) : json.Error)}");

            var positional = await SendAsciiCategoryAsync(msgType, asciiData, ct, category: label).ConfigureAwait(false);
            if (positional.IsSuccess && !IsCategoryUnsupported(positional.Value!))
                return Result<DispatchedResponse>.Success(new DispatchedResponse(DispatchProtocol.Category, positional.Value));
            _log.Debug($"신 거부 → 구 재전송: {msgType} {(positional.IsSuccess ? "미지원('F')" : positional.Error)} → legacy {legacyMsgType}");
        }
        return await SendLegacyAsync(legacyMsgType, legacyData ?? asciiData, label, ct).ConfigureAwait(false);
    }

    private async Task<Result<DispatchedResponse>> SendLegacyAsync(string msgType, string data, string label, CancellationToken ct)
    {
        var legacy = await SendAsciiAsync(msgType, data, ct: ct, txLabel: label).ConfigureAwait(false);
        return legacy.IsSuccess
            ? Result<DispatchedResponse>.Success(new DispatchedResponse(DispatchProtocol.Legacy, LegacyResponse: legacy.Value))
            : Result<DispatchedResponse>.Failure(legacy.Error!);
    }

    /// <summary>
    /// Unknown version counts as category-capable here, but ShouldUseM9Command needs a detected
    /// version; a failed probe therefore still tries category commands but never sends M9.
    /// </summary>
    public bool ShouldUseCategoryCommand(ConnectionService conn) =>
        conn.DetectedFirmwareVersion is not { } v || v.MeetsMinimum(MinCategoryVersion);

    public bool ShouldUseM9Command(ConnectionService conn) =>
        conn.DetectedFirmwareVersion is { } v && v.MeetsMinimum(MinM9Version);

    // ─── 공장 초기화 ───

    /// <summary>Soft = M9(펌웨어가 허용할 때만), Hard = <see cref="HardResetCommand"/>. RS485 주소가 0~15 밖이면 보내지 않는다.</summary>
    public async Task<FactoryResetOutcome> SendFactoryResetAsync(FactoryResetLevel level, CancellationToken ct = default)
    {
        var s = _settings.Current;
        // The address check applies only to RS485; other links always use address 0.
        if (s.IsRs485 && !IsFactoryResetAddressValid(s)) return FactoryResetOutcome.AddressInvalid;

        Result<AsciiParsedResponse> sent;
        if (level == FactoryResetLevel.Soft)
        {
            // Probe first so M9 is judged on a detected version, not on an empty cache.
            await EnsureFirmwareCacheForReadAsync(_connection, ct).ConfigureAwait(false);
            if (!ShouldUseM9Command(_connection)) return FactoryResetOutcome.Unsupported;
            var r = await SendAsciiCategoryAsync(SoftResetCommand, "", ct, category: "소프트 초기화", acceptAck: true).ConfigureAwait(false);
            sent = r.IsSuccess ? Result<AsciiParsedResponse>.Success(r.Value!.Parsed) : Result<AsciiParsedResponse>.Failure(r.Error!);
        }
        else
        {
            sent = await SendAsciiAsync(HardResetCommand, "", ct: ct, txLabel: "강력 초기화").ConfigureAwait(false);
        }
        // A missing reply becomes SentUnconfirmed, because the reset may have run anyway. Other
        // errors become SendFailed.
        if (!sent.IsSuccess) return ClassifyFromSendFailure(sent.Error);

        var body = Body(sent.Value!);
        // Network links use the network acknowledgement rules. Any kind not matched below, such as
        // an unrecognised body, is reported as SentNoResponse.
        var kind = IsNetwork(s.ConnectType) ? AsciiAck.ClassifyNetwork(body, out _) : AsciiAck.Classify(body, out _);
        return kind switch
        {
            AsciiAckKind.Success => FactoryResetOutcome.Ok,
            AsciiAckKind.Unsupported => FactoryResetOutcome.Unsupported,
            AsciiAckKind.Failure or AsciiAckKind.RejectedAuth => FactoryResetOutcome.Rejected,
            _ => FactoryResetOutcome.SentNoResponse,
        };
    }

    // ─── 펌웨어 웜업 프로브 ───

    /// <summary>
    /// 캐시가 비어 있고 시도할 때가 되었으면 펌웨어 정보 줄을 읽어(ASCII 81, HEX 설정이면 ReadVersion) 버전·모델·색 토큰을 캐시에 넣는다.
    /// 링크 오류 = WireNotReached, 응답이 없거나 버전이 없으면 NoResponse(둘 다 쿨다운 시작).
    /// </summary>
    public async Task<FirmwareWarmupOutcome> WarmupFirmwareCacheAsync(ConnectionService conn, CancellationToken ct = default)
    {
        // Skipped is returned before the connection check, so a cache that is already filled or
        // cooling down never reports WireNotReached.
        if (!conn.ShouldAttemptWarmupProbe) return FirmwareWarmupOutcome.Skipped;
        // Returns before marking an attempt, so a disconnected link does not consume the probe.
        if (!conn.IsConnected) return FirmwareWarmupOutcome.WireNotReached;
        // Marked before the send; if the caller cancels, the exception propagates after this point
        // without RecordProbeFailure.
        conn.MarkFirmwareWarmupAttempted();

        Result<string> line;
        if (_settings.Current.IsAscii)
        {
            var r = await SendAsciiAsync(FirmwareInfoCommand, "", ct: ct, txLabel: "펌웨어 확인").ConfigureAwait(false);
            line = r.IsSuccess ? Result<string>.Success(Body(r.Value!)) : Result<string>.Failure(r.Error!);
        }
        else
        {
            var r = await SendHexAsync(HexCommand.ReadVersion, [], ct).ConfigureAwait(false);
            // The HEX version payload is decoded as EUC-KR text and then parsed like the ASCII
            // line.
            line = r.IsSuccess ? Result<string>.Success(EncodingConverter.EucKr.GetString(r.Value!.Data)) : Result<string>.Failure(r.Error!);
        }

        BoardModel? model = null;
        string? colorToken = null;
        var version = line.IsSuccess ? ParseFirmwareLine(line.Value!, out model, out colorToken) : null;
        if (version is null)
        {
            conn.RecordProbeFailure();
            // Only a link error counts as WireNotReached. A "no response" failure, or a reply
            // without a version token, is NoResponse.
            bool wire = !line.IsSuccess && ClassifyFromSendFailure(line.Error) == FactoryResetOutcome.SendFailed;
            _log.Debug($"펌웨어 프로브 실패: {(line.IsSuccess ? $"버전 없음 \"{line.Value}\"" : line.Error)}");
            return wire ? FirmwareWarmupOutcome.WireNotReached : FirmwareWarmupOutcome.NoResponse;
        }
        conn.SetDetectedFirmwareVersion(version);
        // Model and colour are written only when found, so a line that carries just a version
        // leaves those setters uncalled.
        if (model is not null) conn.SetDetectedBoardModel(model);
        if (colorToken is not null) conn.SetDetectedBoardColorToken(colorToken);
        conn.ClearProbeCooldown();
        return FirmwareWarmupOutcome.Reached;
    }

    /// <summary>신/구 판단 전에 캐시를 채운다(이미 찼거나 쿨다운 중이면 그대로).</summary>
    public async Task EnsureFirmwareCacheForReadAsync(ConnectionService conn, CancellationToken ct = default)
    {
        if (conn.IsConnected && conn.ShouldAttemptWarmupProbe)
            await WarmupFirmwareCacheAsync(conn, ct).ConfigureAwait(false);
    }

    /// <summary>펌웨어 정보 줄(예: <c>0 DB520 V4.1.5 16C</c>)에서 버전(V로 시작), 모델(BoardModel), 색 토큰(숫자 두 자리 + 글자)을 뽑는다.</summary>
    internal static FirmwareVersion? ParseFirmwareLine(string line, out BoardModel? model, out string? colorToken)
    {
        FirmwareVersion? version = null;
        model = null;
        colorToken = null;
        foreach (var token in line.Split([' ', ',', '_', '/', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Each token fills at most one field, checked in the order version, model, colour. For
            // "0 DB520 V4.1.5 16C", "V4.1.5" gives the version and "16C" the colour token.
            // RemoveEmptyEntries keeps token[0] in range.
            if (version is null && token[0] is 'V' or 'v' && FirmwareVersion.TryParse(token) is { } v) version = v;
            else if (model is null && BoardModel.TryParse(token) is { } m) model = m;
            else if (colorToken is null && ColorTokenPattern().IsMatch(token)) colorToken = token.ToUpperInvariant();
        }
        return version;
    }

    /// <summary>
    /// Exactly two digits then one letter; "16c" matches and is stored upper-cased as "16C".
    /// </summary>
    [GeneratedRegex(@"^\d{2}[A-Za-z]$")]
    internal static partial Regex ColorTokenPattern();

    // ─── 정적 도우미 ───

    /// <summary>본문이 "카테고리 명령을 모른다"(<c>F</c> 또는 <c>F3</c>)인지.</summary>
    public static bool IsCategoryUnsupported(AsciiCategoryResult r) => Body(r.Parsed) is "F" or "F3";

    /// <summary>링크 설명(로그·연결 이벤트): "TCP 127.0.0.1:5000" 등, RS485면 주소를 덧붙인다.</summary>
    public static string GetPortInfo(AppSettings settings)
    {
        var link = DescribeLink(settings);
        return settings.IsRs485 ? $"{link}, RS485 주소 {settings.Rs485AddrNum}" : link;
    }

    /// <summary>연결 방식과 대상 (RS485 주소 없이).</summary>
    public static string DescribeLink(AppSettings s) => s.ConnectType switch
    {
        TransportType.Serial => $"시리얼 {s.OpenPortName} ({s.SerialBaudRate}bps)",
        TransportType.Tcp => $"TCP {s.TcpIp}:{s.TcpPort}",
        TransportType.Server => $"TCP 서버 :{s.ServerTcpPort}",
        TransportType.Udp => $"UDP {s.UdpIp}:{s.UdpPort}",
        TransportType.Mqtt => $"MQTT {s.MqttBroker}:{s.MqttPort}",
        TransportType.Ble => "블루투스 " + s.BlePortName,
        _ => s.ConnectType.ToString(),
    };

    /// <summary>ASCII 명령의 주소 범위 0~15 (보드는 주소의 아래 4비트만 읽는다).</summary>
    public static bool IsFactoryResetAddressValid(AppSettings s) => s.Rs485AddrNum is >= 0 and <= 15;

    /// <summary>보내기 실패 문구 분류: 선로에 나갔으나 응답이 없었으면 SentUnconfirmed, 그 밖은 SendFailed.</summary>
    public static FactoryResetOutcome ClassifyFromSendFailure(string? sendError) =>
        sendError is not null && sendError.StartsWith(NoResponseError, StringComparison.Ordinal)
            ? FactoryResetOutcome.SentUnconfirmed
            : FactoryResetOutcome.SendFailed;

    /// <summary>KEIL 계열(8색 고정) 보드 — 저장소에 목록이 없어 PD 접두 모델(PD318 등)로 정했다.</summary>
    public static bool IsKeilBoard(BoardModel? model) =>
        model is not null && model.Prefix.Equals("PD", StringComparison.OrdinalIgnoreCase);

    // ─── 링크 ───

    private async Task<Result<byte[]>> ExchangeAsync(byte[] packet, TimeSpan? timeout, CancellationToken ct)
    {
        // An explicit timeout is used as given; otherwise the setting has a 300 ms floor, so
        // ResponseLatencyMs 100 waits 300 ms and 800 waits 800 ms.
        var wait = timeout ?? TimeSpan.FromMilliseconds(Math.Max(300, _settings.Current.ResponseLatencyMs));
        try
        {
            var reply = await _connection.GetCurrentTransport().SendAndReceiveAsync(packet, wait, ct).ConfigureAwait(false);
            // An empty reply within the wait is what marks "no response", as opposed to a link
            // error.
            return reply.Length > 0
                ? Result<byte[]>.Success(reply)
                : Result<byte[]>.Failure($"{NoResponseError} ({wait.TotalMilliseconds:0}ms)");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Result<byte[]>.Failure($"전송 실패: {ex.Message}");
        }
    }

    private async Task<string?> SendOnlyAsync(byte[] packet, CancellationToken ct)
    {
        try
        {
            await _connection.GetCurrentTransport().SendAsync(packet, ct).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return $"전송 실패: {ex.Message}";
        }
    }

    /// <summary>
    /// Values are clamped before the byte cast, so 300 becomes 255 and -1 becomes 0 instead of
    /// wrapping.
    /// </summary>
    private static byte Address(AppSettings s) => s.IsRs485 ? (byte)Math.Clamp(s.Rs485AddrNum, 0, 255) : (byte)0;

    /// <summary>
    /// Serial and BLE are not network links; IsNetwork decides the acknowledgement rules and the
    /// IsNetwork flag on AsciiCategoryResult.
    /// </summary>
    private static bool IsNetwork(TransportType t) => t is TransportType.Tcp or TransportType.Server or TransportType.Udp or TransportType.Mqtt;

    private static bool IsRejected(AsciiCategoryResult r) =>
        AsciiAck.ClassifyNetwork(Body(r.Parsed), out _) is AsciiAckKind.Failure or AsciiAckKind.RejectedAuth;

    /// <summary>
    /// Result and Data are joined before trimming, so a status split across both fields is still
    /// read as one body.
    /// </summary>
    private static string Body(AsciiParsedResponse p) => (p.Result + p.Data).Trim();

    internal static byte[] Encode(string text, AsciiEncoding encoding) => encoding switch
    {
        AsciiEncoding.Utf16Be => EncodingConverter.ToUtf16Be(text),
        AsciiEncoding.Utf8 or AsciiEncoding.Utf8Unicode => EncodingConverter.ToUtf8(text),
        _ => EncodingConverter.ToEucKr(text),
    };

    /// <summary>
    /// Logs stay bounded: a 100-byte frame shows the first 48 bytes in hex followed by "…(100B)".
    /// </summary>
    private static string Dump(byte[] bytes) =>
        bytes.Length <= 48 ? EncodingConverter.BytesToHex(bytes) : EncodingConverter.BytesToHex(bytes[..48]) + $" …({bytes.Length}B)";

    // WPF 타입(DialogService)은 팝업을 띄울 때만 불러온다 — 이 메서드만 그 타입에 닿는다.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowFailToast(string message) => DialogService.Instance.ShowToast(message, ToastType.Error);
}
