using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Services;
using DibdProtocol.Codec;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// 설정 ViewModel — 보드기능설정(P0) + 색상모드 변경(H3) + 펌웨어 업로드(SFU/CFU Xmodem)
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    // ── P0 읽기/쓰기 ──

    /// <summary>
    /// P0 보드기능설정을 전송한다(CJSON 우선 → 실패 Data2 폴백).
    /// 필드 순서: DEBUG → RS485 FUNC → J4 RT → J2 BAUD → J3 BAUD → RS485 BAUD.
    /// </summary>
    [RelayCommand]
    private async Task SaveBoardSettingsAsync()
    {
        // A negative index means the field was never read or never selected. Sending with one
        // would build an incomplete payload.
        if (BoardDebugIndex < 0 || BoardBh1FuncIndex < 0 || BoardJ4FuncIndex < 0
            || BoardJ2BaudIndex < 0 || BoardJ3BaudIndex < 0 || BoardBh1BaudIndex < 0)
        {
            DialogService.Instance.ShowToast("먼저 읽기를 실행하거나 모든 항목을 선택하세요.", ToastType.Warning);
            return;
        }

        // 보드 baud 변경 확인 — 변경 시 확인 후 전송(= 실질 변경 커밋), 성공하면 통신설정 baud 동기화.
        var baudChanges = new List<(string Port, int From, int To)>();
        // A negative read index means no baseline exists, so that port is not counted as a baud
        // change.
        if (_readJ2BaudIndex >= 0 && _readJ2BaudIndex != BoardJ2BaudIndex) baudChanges.Add(("J2(RS232)", _readJ2BaudIndex, BoardJ2BaudIndex));
        if (_readJ3BaudIndex >= 0 && _readJ3BaudIndex != BoardJ3BaudIndex) baudChanges.Add(("J3(TTL)", _readJ3BaudIndex, BoardJ3BaudIndex));
        if (_readBh1BaudIndex >= 0 && _readBh1BaudIndex != BoardBh1BaudIndex) baudChanges.Add(("RS485", _readBh1BaudIndex, BoardBh1BaudIndex));
        var isSerialConnected = _settingService.Current.ConnectType == TransportType.Serial;

        // The confirmation is shown only on a serial connection, because only there can a baud
        // change drop the link.
        if (baudChanges.Count > 0 && isSerialConnected)
        {
            var lines = string.Join("\n", baudChanges.Select(c => $"· {c.Port}: {BoardBaudLabel(c.From)} → {BoardBaudLabel(c.To)} bps"));
            if (!await DialogService.Instance.ShowConfirmAsync(
                    "통신 속도 변경",
                    "보드 통신 속도를 변경합니다.\n\n" + lines
                        + "\n\n지금 연결된 포트의 속도가 바뀌면 적용 직후 통신이 끊깁니다.\n" +
                        "전송 성공 시 가능한 경우 통신설정 속도를 자동으로 맞춥니다. 계속할까요?"))
                return;
        }

        // This prompt appears only when the last read showed debug off (0) and it is being turned
        // on. It is skipped if no read baseline of 0 exists.
        if (_readDebugIndex == 0 && BoardDebugIndex > 0)
        {
            if (!await DialogService.Instance.ShowConfirmAsync(
                    "디버깅 활성화",
                    "디버깅을 켜면 RS232/TTL 포트의 펌웨어·폰트 전송이 매우 느려질 수 있습니다.\n" +
                    "문제 진단 시에만 켜고, 평소에는 꺼두세요. 계속할까요?"))
                return;
        }

        // Data2 폴백
        var debugHex = BoardDebugIndex.ToString("X");
        // This is the legacy B2 payload. It has a leading space, the debug index in hex and the
        // other fields in decimal, in the field order listed in the summary. For example, debug 10
        // with 1,0,3,3,2 gives " A,1,0,3,3,2".
        var data2 = $" {debugHex},{BoardBh1FuncIndex},{BoardJ4FuncIndex},{BoardJ2BaudIndex},{BoardJ3BaudIndex},{BoardBh1BaudIndex}";

        // CJSON — Input=조립 Data hex. 상위 비트는 현재값 보존(색상모드는 H3 경로로 전송된다).
        var composedInputHex = ((_boardDebugRaw & 0xFFF0) | (BoardDebugIndex & 0x0F)).ToString("X4");
        // Whitespace or empty becomes "00". PadLeft only widens, so "5" becomes "05", but a value
        // longer than two characters is passed through untruncated.
        var fontHex = string.IsNullOrWhiteSpace(_boardOptionHex) ? "00" : _boardOptionHex.PadLeft(2, '0');
        // The CJSON input keeps the upper 12 bits of the last raw debug word and replaces only the
        // low nibble with the selected debug index. For example, raw 0x1234 with index 5 gives
        // 0x1235, sent as "1235". This keeps the color-mode bits unchanged.
        var json = JsonCommand.BuildP6Input(2, composedInputHex, BoardBh1FuncIndex, BoardJ4FuncIndex,
            BoardJ2BaudIndex, BoardJ3BaudIndex, BoardBh1BaudIndex, fontHex);
        var altData2 = $" 02,{composedInputHex},{BoardBh1FuncIndex},{BoardJ4FuncIndex},{BoardJ2BaudIndex},{BoardJ3BaudIndex},{BoardBh1BaudIndex},{fontHex}";
        var result = await _messageService.SendCjsonCommandWithFallbackAsync(
            _connectionService, "P0", json, altData2, "B2", data2, default, "보드기능설정");
        // Success needs both a delivered command and a reply that confirms the write. A delivered
        // but rejected write takes the else branch.
        if (result.IsSuccess && IsBoardFunctionWriteConfirmed(result.Value))
        {
            DialogService.Instance.ShowToast("보드기능설정 전송 완료", ToastType.Success);

            // 성공 시 통신설정 baud 동기화 — 보드 baud만 바꾼 경우에 한해(단일 변경 + 연결 포트 baud 일치 포트 1개).
            // 둘 다 바꾸거나 특정 불가하면 경고만(동기화 생략) — 운영자가 의도와 어긋나게 덮지 않도록.
            if (baudChanges.Count > 0 && isSerialConnected)
            {
                var currentBps = _settingService.Current.SerialBaudRate;
                // These are ports whose last-read baud equals the current serial baud. A port with
                // a negative read index is skipped before the table is indexed.
                var matching = new[] {
                    ("J2(RS232)", _readJ2BaudIndex, BoardJ2BaudIndex),
                    ("J3(TTL)", _readJ3BaudIndex, BoardJ3BaudIndex),
                    ("RS485", _readBh1BaudIndex, BoardBh1BaudIndex)
                }.Where(p => p.Item2 >= 0 && BoardBaudTable[p.Item2] == currentBps).ToList();
                var changedMatching = matching.Where(p => p.Item2 != p.Item3).ToList();

                // Sync only when exactly one port matches the current baud and that port changed.
                // For example, at 115200 bps, if only J2 was read at 115200 and was then changed,
                // the new J2 rate becomes the serial baud. Two matches are left alone because the
                // connected port cannot be told apart.
                if (matching.Count == 1 && changedMatching.Count == 1)
                {
                    var newBps = BoardBaudTable[changedMatching[0].Item3];
                    _settingService.Update(s => s with { SerialBaudRate = newBps });
                    SerialBaudSynced?.Invoke(newBps);
                    _logService.Info($"보드 속도 변경에 맞춰 통신설정 baud 동기화: {currentBps:N0} → {newBps:N0}bps ({changedMatching[0].Item1})");
                    DialogService.Instance.ShowToast($"통신설정 속도를 {newBps:N0}bps로 함께 변경했습니다.", ToastType.Info);
                }
                else if (changedMatching.Count > 0)
                {
                    DialogService.Instance.ShowToast("연결 포트를 특정할 수 없어 통신설정 속도는 그대로 두었습니다 — 통신이 끊기면 속도를 직접 변경하세요.", ToastType.Warning);
                    _logService.Warn($"baud 자동 동기화 생략 — 현재 {currentBps:N0}bps와 일치하는 보드 포트 {matching.Count}개 (특정 불가)");
                }
            }

            // The read baselines move to the committed values only on a confirmed write. The next
            // save then compares against what the board now holds, and a failed send keeps the old
            // baseline.
            _readJ2BaudIndex = BoardJ2BaudIndex;
            _readJ3BaudIndex = BoardJ3BaudIndex;
            _readBh1BaudIndex = BoardBh1BaudIndex;
            _readDebugIndex = BoardDebugIndex;
        }
        else
        {
            // A delivered but unconfirmed reply has its body logged so the rejection can be
            // diagnosed.
            if (result.IsSuccess && result.Value is { } service)
            {
                // 응답 본문이 있으면 거부 내용을 로그로 남긴다.
                var errBody = service.Payload.Trim();
                _logService.Warn("보드기능설정 전송 — 응답 본문 거부: \"" + errBody + "\"");
            }
            DialogService.Instance.ShowToast("보드기능설정 전송 실패", ToastType.Error);
        }
    }

    /// <summary>
    /// 색상모드 라벨 — 0=ASCII, 1=256색, 2=16비트, 3=풀컬러.
    /// </summary>
    private static string ColorModeLabel(int mode) => mode switch
    {
        0 => "08C 8색",
        1 => "08B 256색",
        2 => "16비트 (16C 65,536색)",
        3 => "24비트 풀컬러 (24C 16,777,216색)",
        _ => "?"
    };

    /// <summary>
    /// 색상모드 지원 판정(순수 함수) — KEIL 계열 고정 8색 보드·16C 전용 FW·24C 전용 FW 는 불가, 보드 미식별도 불가, 그 외는 허용.
    /// </summary>
    public static (bool Supported, string Message) EvaluateColorModeGate(
        BoardModel? model, string? colorToken)
    {
        // The 16C/24C token checks come before the null-model check. A dedicated-firmware token
        // therefore reports its own reason even when no board model is identified, unless the KEIL
        // check already matched.
        if (MessageService.IsKeilBoard(model))
            return (false, "이 보드(KEIL 계열)는 8색 고정 — 색상모드 없음");
        if (string.Equals(colorToken, "16C", StringComparison.Ordinal))
            return (false, "16C 전용 펌웨어 — 색상모드 전환 불가");
        if (string.Equals(colorToken, "24C", StringComparison.Ordinal))
            return (false, "24C 전용 펌웨어 — 색상모드 전환 불가");
        if (model is null)
            return (false, "'펌웨어 정보 읽기' 후 사용할 수 있습니다");
        return (true, "");
    }

    /// <summary>연결된 보드 기준 게이트 재계산(UI 갱신).</summary>
    public void RefreshColorModeGate()
    {
        (bool supported, string message) = EvaluateColorModeGate(
            _connectionService.DetectedBoardModel,
            _connectionService.DetectedBoardColorToken);
        IsColorModeSupported = supported;
        ColorModeGateText = message;
    }

    /// <summary>
    /// H3 부분필드 읽기 — "{"depth":"N"}" JSON 응답으로 색상모드 read back.
    /// 응답 parse 후 BoardColorModeIndex 자동 갱신(송신 억제).
    /// </summary>
    [RelayCommand]
    private async Task ReadColorModeAsync()
    {
        var result = await _messageService.SendAsciiCategoryAsync("H3", "");
        // The gate is refreshed even when the read fails, so the UI reflects the current detected
        // board.
        RefreshColorModeGate();

        if (!TryParseColorModeRead(result.IsSuccess ? result.Value : null, out var mode))
        {
            DialogService.Instance.ShowToast("색상모드 읽기 실패 — 응답이 없거나 보드가 색심도 읽기를 지원하지 않습니다.", ToastType.Error);
            return;
        }

        // The flag stops the BoardColorModeIndex setter path from auto-sending an H3 write for a
        // value that was only read back. The finally block clears it even if the assignment
        // throws.
        _suppressColorModeAutoSend = true;
        try { BoardColorModeIndex = mode; }
        finally { _suppressColorModeAutoSend = false; }
        _lastAppliedColorModeIndex = mode;
        ColorModeStatusText = "현재: " + ColorModeLabel(mode);
        _logService.Info("색상모드 읽기 완료: " + ColorModeLabel(mode));
        DialogService.Instance.ShowToast("색상모드 읽기 완료", ToastType.Success);
    }

    /// <summary>복원 — 자동 전송 취소/거부 시 콤보박스를 마지막 적용값으로 되돌림(송신 억제).</summary>
    private void RevertToLastAppliedColorMode()
    {
        _suppressColorModeAutoSend = true;
        try { BoardColorModeIndex = _lastAppliedColorModeIndex; }
        finally { _suppressColorModeAutoSend = false; }
    }

    /// <summary>
    /// 색상모드 H3 전송 — 지원 여부·선택 확인 → (16비트 빌드 경고) → 변경 확인 → 전송 후 응답 판정.
    /// ack 후 보드 자동 재시작(5~10초).
    /// </summary>
    [RelayCommand]
    private async Task SendColorModeAsync()
    {
        var (supported, gateMessage) = EvaluateColorModeGate(
            _connectionService.DetectedBoardModel,
            _connectionService.DetectedBoardColorToken);
        if (!supported)
        {
            DialogService.Instance.ShowToast(
                string.IsNullOrEmpty(gateMessage) ? "이 보드는 색상모드 전환을 지원하지 않습니다." : gateMessage,
                ToastType.Warning);
            return;
        }

        // Only modes 0–2 can be sent, although the label table and the JSON read both accept 3.
        if (BoardColorModeIndex is not (>= 0 and <= 2))
        {
            DialogService.Instance.ShowToast("색상모드를 먼저 선택하세요. '읽기'로 현재 모드 확인을 권장합니다.", ToastType.Warning);
            return;
        }

        var commTarget = BuildCommTargetSignature(_settingService.Current);
        // This only warns when the stored color-format target matches the current comm settings
        // and the known build limit is not 16C.
        if (ShouldWarn16CBuildMismatch(BoardColorModeIndex, _diagnosticsVm.BoardColorFormat,
                _diagnosticsVm.BoardColorFormatTarget, commTarget))
        {
            if (!await DialogService.Instance.ShowConfirmAsync(
                    "16비트 모드 경고",
                    $"이 보드의 빌드 능력 상한은 '{_diagnosticsVm.BoardColorFormat}'입니다(NK cf 기준).\n\n" +
                    "16C(16비트) 런타임 빌드가 아니면 보드가 16비트 모드를 거부할 수 있습니다(응답 F).\n\n그래도 전송할까요?"))
            {
                // Cancelling puts the combo box back to the last applied mode without triggering
                // another send.
                RevertToLastAppliedColorMode();
                return;
            }
        }

        if (!await DialogService.Instance.ShowConfirmAsync(
                "색상모드 변경",
                "색상모드를 '" + ColorModeLabel(BoardColorModeIndex) + "'(으)로 변경합니다.\n\n" +
                "색상모드를 변경하면 보드가 자동 재시작됩니다(5~10초). 계속할까요?"))
        {
            RevertToLastAppliedColorMode();
            return;
        }

        var result = await _messageService.SendAsciiCategoryAsync(
            "H3", BuildColorModeWriteData(BoardColorModeIndex), default, null, false, "색상모드 변경", null, false, true, false);
        var outcome = ClassifyColorModeWriteOutcome(
            result.IsSuccess ? result.Value : null,
            result.IsSuccess ? null : result.Error);

        // The R2 arm closes before the outcome is reported, on both Success and SentUnconfirmed,
        // since either may mean the board restarted.
        if (ShouldDisarmR2UnlockAfterColorModeWrite(outcome))
            DisarmR2Unlock("보드 재시작 추정");

        switch (outcome)
        {
            case ColorModeWriteOutcome.Success:
                _lastAppliedColorModeIndex = BoardColorModeIndex;
                _logService.Info("색상모드 변경 ACK 수신: " + ColorModeLabel(BoardColorModeIndex) + " — 보드가 자동 재시작됩니다(5~10초)");
                ColorModeStatusText = "전송됨: " + ColorModeLabel(BoardColorModeIndex) + " — 보드 재시작 중(5~10초)";
                DialogService.Instance.ShowToast("색상모드 전송 완료 — 보드가 자동 재시작됩니다(5~10초).", ToastType.Success);
                break;
            case ColorModeWriteOutcome.SentUnconfirmed:
                // An unconfirmed send still becomes the revert target, because no reply does not
                // mean the mode was not applied.
                _lastAppliedColorModeIndex = BoardColorModeIndex;
                _logService.Warn("색상모드 변경 응답 미확인 — 보드 재시작 중일 수 있음(무응답 ≠ 실패)");
                ColorModeStatusText = "전송됨 — 보드 재시작 중일 수 있음. 5~10초 후 '읽기'로 확인";
                DialogService.Instance.ShowToast("전송됨 — 보드가 재시작 중일 수 있습니다. 5~10초 후 '읽기'로 확인하세요.", ToastType.Warning);
                break;
            // The last applied mode stays unchanged here, so a later revert returns to the
            // previous value.
            case ColorModeWriteOutcome.ExplicitFailure:
                _logService.Warn("색상모드 변경 실패 — 보드 명시 거부(![00H3F!], Flash 저장 실패 가능)");
                DialogService.Instance.ShowToast("색상모드 변경 실패 — 보드가 거부했습니다.", ToastType.Error);
                break;
            default:
                _logService.Error("색상모드 전송 실패 — 명령 미도달: " + result.Error);
                DialogService.Instance.ShowToast("색상모드 전송 실패 — 연결 상태를 확인하세요.", ToastType.Error);
                break;
        }
    }

    /// <summary>
    /// 색상모드 H3 쓰기 데이터 — 모드 인덱스의 10진 문자열.
    /// </summary>
    public static string BuildColorModeWriteData(int modeIndex) => modeIndex.ToString();

    /// <summary>
    /// 색상모드 쓰기 응답 판정 — 명시 실패(재시작 없음) vs 전송 중 끊김(SentUnconfirmed 보존).
    /// </summary>
    public static ColorModeWriteOutcome ClassifyColorModeWriteOutcome(
        AsciiCategoryResult? result, string? sendError)
    {
        // With no reply, the send error decides the outcome. Only a send-failure class of
        // SentUnconfirmed stays "sent". Everything else counts as the command not arriving.
        if (result is null)
            return MessageService.ClassifyFromSendFailure(sendError) switch
            {
                FactoryResetOutcome.SentUnconfirmed => ColorModeWriteOutcome.SentUnconfirmed,
                _ => ColorModeWriteOutcome.TransportFailure
            };

        var parsed = result.Parsed;
        // A reply of another message type is treated as unconfirmed, not as failure, because the
        // board may be restarting.
        if (!string.Equals(parsed.MsgType, "H3", StringComparison.Ordinal))
            return ColorModeWriteOutcome.SentUnconfirmed;

        // Result and Data are joined before classification, so an ack or failure marker can sit in
        // either field.
        var payload = (parsed.Result + parsed.Data).Trim();
        return AsciiAck11a.Classify(result, payload) switch
        {
            // ack
            AsciiAckKind.Ack => ColorModeWriteOutcome.Success,
            // 명시 실패
            AsciiAckKind.ExplicitFailure => ColorModeWriteOutcome.ExplicitFailure,
            // 무응답/기타 — 전송됨 미확정
            _ => ColorModeWriteOutcome.SentUnconfirmed
        };
    }

    /// <summary>
    /// 색상모드 변경 후 R2 UnlockBoardFunction arm 을 즉시 닫아야 하는지 판정.
    /// 전송됨(Success)·SentUnconfirmed(보드 재시작 가능성) 모두 arm 해제.
    /// ExplicitFailure·TransportFailure 는 모드 변경 미발생 — arm 유지.
    /// </summary>
    public static bool ShouldDisarmR2UnlockAfterColorModeWrite(ColorModeWriteOutcome outcome) =>
        outcome is ColorModeWriteOutcome.Success or ColorModeWriteOutcome.SentUnconfirmed;

    /// <summary>
    /// 16비트(16C) 모드 선택 시 펌웨어 빌드 능력(NK cf) 불일치 경고 판정 — 상한이 식별되었고 16C가 아닐 때만 경고.
    /// 빌드 상한 미식별(null)이면 경고 안 함.
    /// </summary>
    public static bool ShouldWarn16CBuildMismatch(int colorModeIndex, TextImageColorFormat? boardCf) =>
        colorModeIndex == 2 && boardCf.HasValue && boardCf != TextImageColorFormat.S565_16;

    /// <summary>16비트 모드 전송 경고 적용 여부 — R2 arm 대상 보드 일치 + 상한이 16C가 아닐 때만.</summary>
    public static bool ShouldWarn16CBuildMismatch(int colorModeIndex, TextImageColorFormat? boardCf,
        string? boardCfTarget, string? currentTarget) =>
        IsR2UnlockArmedFor(boardCfTarget, currentTarget)
        && ShouldWarn16CBuildMismatch(colorModeIndex, boardCf);

    /// <summary>
    /// H3 색상모드 읽기 응답 판정(순수 함수) — 응답 2종:
    /// {"depth":"N"}(모드 지원) / {"depth":"-"}(거부).
    /// 매핑: "N" → N(0=ASCII · 1=256색 · 2=16비트 — BoardColorModeIndex와 라벨 일치), "-" → -1. 오매핑 금지: "-"는 ASCII(0)이 아니다.
    /// 구형 "N" raw(무JSON) fallback 보존.
    /// </summary>
    public static bool TryParseColorModeRead(AsciiCategoryResult? result, out int mode)
    {
        mode = -1;
        if (result is null)
            return false;
        var parsed = result.Parsed;
        if (!string.Equals(parsed.MsgType, "H3", StringComparison.Ordinal))
            return false;
        var payload = (parsed.Result + parsed.Data).Trim();

        // JSON 응답 우선, 무JSON raw 폴백.
        if (payload.StartsWith('{'))
            return TryParseColorDepthJson(payload, out mode);

        // The raw non-JSON fallback accepts only "0"–"2", while the JSON path also accepts 3.
        switch (payload)
        {
            case "0": mode = 0; return true;
            case "1": mode = 1; return true;
            case "2": mode = 2; return true;
            default: return false;
        }
    }

    /// <summary>{"depth":"N"} JSON 본문 파싱. N 값 0~3. 그 외("-" 등)는 실패(mode=-1).</summary>
    private static bool TryParseColorDepthJson(string json, out int mode)
    {
        mode = -1;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("depth", out var depthProp))
                return false;

            int depth;
            if (depthProp.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // A non-numeric string such as "-" becomes -1 and fails, so a refusal is never
                // read as mode 0.
                if (!int.TryParse(depthProp.GetString(), out depth)) depth = -1;
            }
            else if (depthProp.ValueKind == System.Text.Json.JsonValueKind.Number && depthProp.TryGetInt32(out var d))
            {
                depth = d;
            }
            else depth = -1;

            // Any depth outside 0–3, including -1, leaves mode at -1 and returns false.
            if (depth is >= 0 and <= 3)
            {
                mode = depth;
                return true;
            }
            // fail-closed — "-"은 거부 표시지만 ASCII(0)과 동일은 아니다.
            // 호출부(ReadColorModeAsync)는 mode=-1 → "색상모드 읽기 실패" 토스트 + 읽기 무반영.
            return false;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    // ── 펌웨어 ──

    /// <summary>
    /// 컨트롤러 펌웨어 정보 읽기 — 빌드 시각과 라이선스 상태도 함께 갱신.
    /// </summary>
    [RelayCommand]
    private async Task ReadFirmwareInfoAsync()
    {
        var info = await _firmwareService.ReadFirmwareInfoAsync(IsAscii);
        // The gate is refreshed after the firmware read, which may update the detected model and
        // color token.
        RefreshColorModeGate();
        if (!string.IsNullOrEmpty(info))
        {
            var buildTime = await _firmwareService.ReadBuildTimeAsync();
            ControllerFirmwareInfo = FirmwareService.FormatFirmwareInfo(info, buildTime?.Item2);

            DialogService.Instance.ShowToast("펌웨어 정보 읽기 완료", ToastType.Success);

            // 라이선스 표시 — 펌웨어 정보 아래 읽기전용 줄(유저가 별도 버튼 누를 필요 없이 함께 갱신).
            // 조회 불가는 에러 아님 → "해당 없음(비P4)". 미인증은 표시만 하고 해제 절차 없음.
            var license = await _firmwareService.ReadLicenseStatusAsync();
            // A null license means the status is unavailable, which is not treated as an error and
            // does not flag the board as unlicensed.
            if (license is null)
            {
                LicenseStatusText = "해당 없음(비P4)";
                IsLicenseUnlicensed = false;
            }
            else if (license.Licensed)
            {
                LicenseStatusText = "정품";
                IsLicenseUnlicensed = false;
            }
            else
            {
                LicenseStatusText = "미인증";
                IsLicenseUnlicensed = true;
            }
        }
        else
        {
            _logService.Warn("[FAIL] 펌웨어 정보 읽기 실패 — 보드 응답 없음(케이블·전원 확인)");
            DialogService.Instance.ShowToast("펌웨어 정보 읽기 실패", ToastType.Error);
            // 통신 실패 시 라이선스는 조회하지 않고, 알 수 없음(회색)으로 둔다(조회 불가와 구분: "해당 없음(비P4)" ≠ "조회 안 됨").
            LicenseStatusText = "조회 안 됨(통신 실패)";
            IsLicenseUnlicensed = false;
        }
    }

    /// <summary>
    /// 펌웨어 파일 찾기
    /// </summary>
    [RelayCommand]
    private void BrowseFirmware()
    {
        var dialog = new OpenFileDialog
        {
            Title = "펌웨어 파일 선택",
            Filter = "바이너리 파일 (*.bin)|*.bin|모든 파일 (*.*)|*.*",
            DefaultExt = ".bin",
            InitialDirectory = Helpers.AppPaths.FirmwareDir
        };

        if (dialog.ShowDialog() == true)
        {
            FirmwareFilePath = dialog.FileName;
            var info = new FileInfo(dialog.FileName);
            // 헤더에서 파일 종류/보드 종류/라벨 추출.
            var (fileType, boardTypeId, label) = _firmwareService.ParseBinHeader(dialog.FileName);
            _firmwareKind = fileType;
            _firmwareBoardKind = boardTypeId;
            // This removes a leading "<digits>" tag and any following spaces from the header
            // label. For example, "<12> ABC" becomes "ABC".
            var normalizedLabel = System.Text.RegularExpressions.Regex.Replace(label, @"^<\d+>\s*", "");
            FirmwareFileInfo = normalizedLabel;
            _logService.Info($"펌웨어 파일 선택: {dialog.FileName} (Kind={fileType})");
        }
    }
}
