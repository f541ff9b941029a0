using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Protocol;
using Microsoft.Win32;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// 웹 화면 업데이트 — www_fs*.bin 전송 + 결과 조회(0x9E W4) + 버전 조회(0x9F W5).
///
/// 전송 전에 W4 로 지원 여부와 '적용 전' 결과를 확인합니다. 파일을 보낸 뒤에는 전광판이 검사·쓰기 뒤
/// 재부팅하므로 결과를 폴링합니다. 성공은 res 가 성공이고 img 가 보낸 파일의 SHA-256 앞 16자와 같을 때입니다.
///
/// 파일 형식: 정확히 512KB, littlefs(block_size 4096, name_max 64, 디스크 판본 2.0~2.1).
/// 이미지 안의 .ver 파일({"www_ver","built"})이 버전 표기입니다.
/// </summary>
public sealed partial class WwwImageViewModel : ObservableObject
{
    private const int ConfirmIntervalMs = 2_000;
    /// <summary>재부팅 시간 가늠 — 2초 간격으로 45번, 90초에서 그칩니다.</summary>
    private const int ConfirmAttempts = 45;
    private const int ImageSize = 524_288;

    private readonly FirmwareService _firmwareService;
    private readonly MessageService _messageService;
    private readonly LogService _logService;
    private readonly CancellationTokenSource _cts = new();
    private string? _fileSha16;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpload))]
    [NotifyPropertyChangedFor(nameof(CanIdle))]
    [NotifyCanExecuteChangedFor(nameof(UploadCommand))]
    [NotifyCanExecuteChangedFor(nameof(BrowseCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReadResultCommand))]
    private bool _isBusy;
    public bool CanUpload => !IsBusy && IsFileValid;
    public bool CanIdle => !IsBusy;
    public void Cancel() => _cts.Cancel();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpload))]
    [NotifyCanExecuteChangedFor(nameof(UploadCommand))]
    private bool _isFileValid;
    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private string _fileInfoText = "www_fs.bin 파일을 선택하세요.";
    /// <summary>.ver 파일에서 읽은 버전 — 파일만 보고도 미리 알 수 있습니다.</summary>
    [ObservableProperty] private string _fileVersionText = "";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private bool _isResultVisible;
    /// <summary>전광판에 올라 있는 웹 화면의 버전 — 0x9F(W5) 조회값.</summary>
    [ObservableProperty] private string _versionText = "조회 전";

    public WwwImageViewModel(FirmwareService firmwareService, MessageService messageService, LogService logService)
    {
        _firmwareService = firmwareService;
        _messageService = messageService;
        _logService = logService;
    }

    [RelayCommand(CanExecute = nameof(CanIdle))]
    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title = "웹 화면 이미지 선택",
            Filter = "웹 화면 이미지 (www_fs*.bin)|www_fs*.bin|바이너리 파일 (*.bin)|*.bin|모든 파일 (*.*)|*.*",
            DefaultExt = ".bin",
            InitialDirectory = Helpers.AppPaths.FirmwareDir,
        };
        if (dialog.ShowDialog() == true)
            SelectFile(dialog.FileName);
    }

    /// <summary>파일을 선택합니다(드래그앤드롭 포함) — 크기를 확인하고 표시합니다.</summary>
    public void SelectFile(string path)
    {
        FilePath = path;
        _fileSha16 = null;   // 이전 파일의 값이 남아 있으면 다른 값으로 판정하거나, 확인 단계가 옛 기준으로 흘러갑니다.
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // 524,288 is 512 × 1024. Any other length is rejected before the file is hashed or
            // parsed.
            if (bytes.Length != ImageSize)
            {
                IsFileValid = false;
                FileInfoText = $"크기가 맞지 않습니다 — {bytes.Length:N0}바이트 (정확히 {ImageSize:N0}바이트여야 합니다)";
                _logService.Warn($"웹 화면 파일 크기 불일치: {path} ({bytes.Length:N0}B ≠ {ImageSize:N0}B)");
                return;
            }

            // The hash is computed only after the size check passes. A wrong-sized file leaves
            // _fileSha16 null, and that null can never satisfy IsSuccess.
            _fileSha16 = Sha256Prefix16(bytes);
            IsFileValid = true;
            FileVersionText = FormatFileVersion(bytes);

            // 다른 펌웨어 빌드의 파일이면 전광판이 거부할 수 있습니다(res -13~-15).
            string? optionWarning = CheckImageOptions(bytes);
            FileInfoText = optionWarning is null ? FileVersionText : FileVersionText + "\n⚠ " + optionWarning;
            string message = $"{path} ({FileVersionText}, {bytes.Length:N0}B, sha256 {_fileSha16})";
            if (optionWarning is null)
                _logService.Info("웹 화면 파일 선택: " + message);
            else
                _logService.Warn("웹 화면 파일 선택: " + message + " — " + optionWarning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IsFileValid = false;
            FileInfoText = "파일을 읽을 수 없습니다 — " + ex.Message;
            _logService.Warn("웹 화면 파일 읽기 실패: " + path + " — " + ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanUpload))]
    private async Task UploadAsync()
    {
        // IsBusy is set before the first await. Its change notifications disable Upload, Browse
        // and Read, so a second upload cannot start while this one waits.
        IsBusy = true;
        Progress = 0;
        var ct = _cts.Token;

        try
        {
            // 시작하기 전에 지원 여부를 확인합니다 — 미지원 보드나 옛 펌웨어에는 올리지 않습니다.
            // 또 재부팅 뒤 비교할 '적용 전' 결과를 같은 조회에서 받습니다.
            StatusText = "전광판 상태 확인 중…";
            var (precheck, baseline) = await QueryAsync(false, ct, "선택 파일");
            switch (precheck)
            {
                case WwwImageReadOutcome.NotSupported:
                    Fail("이 전광판은 웹 화면 업데이트를 지원하지 않습니다.", "[W4] 미지원 응답(F) — 0x9E 이전 펌웨어 또는 비P4 보드");
                    return;
                case WwwImageReadOutcome.NoResponseOrUnknown:
                    Fail("전광판 응답이 없습니다 — 연결을 확인하세요.", "[W4] 전송 전 조회 무응답 — 0x9E 전송 안 함");
                    return;
                default:
                    // 0x9E 이전 펌웨어는 W4 를 알아도 img 필드가 없습니다 → 전송하지 않고 안내합니다.
                    if (baseline is not null && baseline.Img is null)
                    {
                        Fail("이 전광판은 웹 화면 업데이트를 지원하지 않습니다.", "[W4] 응답에 img 필드 없음 — 0x9E 이전 펌웨어");
                        return;
                    }
                    break;
            }

            // The Progress callback is expected as a 0–1 fraction and is shown as a percent.
            var progress = new Progress<double>(p => Progress = p * 100);
            await _firmwareService.UploadWwwImageAsync(FilePath, progress, ct, msg => StatusText = msg);

            StatusText = "전송 완료 — 전광판이 검사·쓰기 뒤 재부팅합니다. 결과 확인 중…";
            await ConfirmAsync(baseline, ct);
        }
        catch (OperationCanceledException)
        {
            StatusText = "취소됨";
        }
        catch (Exception ex)
        {
            Fail(ex.Message, "웹 화면 전송 실패: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Fail(string userText, string logText)
    {
        StatusText = userText;
        _logService.Error(logText);
        DialogService.Instance.ShowToast("웹 화면 업데이트 실패 — " + userText, ToastType.Error);
    }

    /// <summary>
    /// 재부팅 뒤 결과를 폴링합니다 — 2초 간격, 90초에서 그칩니다.
    /// 성공 기준은 res 가 성공이고 img 가 보낸 파일의 SHA-256 앞 16자와 같은 것입니다.
    /// </summary>
    private async Task ConfirmAsync(WwwImageRecord? baseline, CancellationToken ct)
    {
        for (int attempt = 1; attempt <= ConfirmAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // The delay comes before each query, so the first query runs 2 s after the upload. The
            // loop spends at least 45 × 2 s = 90 s waiting, plus the time the queries take.
            await Task.Delay(ConfirmIntervalMs, ct);
            var (outcome, rec) = await QueryAsync(true, ct, "보낸 파일");
            // A record counts as being about the sent file if its img matches, or if it differs
            // from the pre-upload baseline. Until the board reboots it keeps reporting the
            // baseline, so that record is skipped and polling continues.
            if (outcome == WwwImageReadOutcome.Record && rec is not null && IsAboutSentFile(rec, _fileSha16, baseline))
            {
                // The record concerns the sent file but may still report failure. It can have a
                // negative res, or res 1 with another img when only the baseline difference
                // admitted it.
                if (IsSuccess(rec, _fileSha16))
                {
                    StatusText = $"웹 화면 적용 완료 (검사·쓰기 {rec.Ms:N0}ms) — 전광판이 재부팅했습니다.";
                    _logService.Info($"[W4] 웹 화면 적용 확인 — img={rec.Img} (보낸 파일과 일치), ms={rec.Ms}");
                    // 적용 직후 새 화면의 버전을 읽어 표시합니다.
                    await QueryVersionAsync(true, ct);
                    DialogService.Instance.ShowToast("웹 화면 업데이트 완료", ToastType.Success);
                }
                else
                {
                    Fail(FailureMessage(rec, _fileSha16), $"[W4] 웹 화면 적용 실패 — res={rec.Res} img={rec.Img} (보낸 파일 {_fileSha16})");
                }
                return;
            }
            // Only an explicit not-supported reply ends polling early. No reply is expected while
            // the board reboots, so that case keeps polling.
            if (outcome == WwwImageReadOutcome.NotSupported)
            {
                Fail("전광판이 결과를 알려 주지 않습니다 — 「읽기」로 다시 확인해 보세요.", "[W4] 폴링 중 미지원 응답");
                return;
            }
            StatusText = $"전광판 재부팅 대기 중… ({attempt}/{ConfirmAttempts})";
            // Logging every 5th attempt puts a line in the log about every 10 s.
            if (attempt % 5 == 0) _logService.Info($"[W4] 결과 확인 중 — 응답 대기 {attempt}/{ConfirmAttempts}");
        }
        StatusText = "결과를 아직 확인하지 못했습니다 — 잠시 후 「읽기」로 확인하세요.";
        _logService.Warn("[W4] 90초 안에 새 결과 레코드를 받지 못함 — 재부팅 지연 또는 통신 단절");
        DialogService.Instance.ShowToast("웹 화면 결과를 확인하지 못했습니다 — 잠시 후 「읽기」로 확인하세요", ToastType.Warning);
    }

    [RelayCommand(CanExecute = nameof(CanIdle))]
    private async Task ReadResultAsync()
    {
        IsBusy = true;
        try
        {
            StatusText = "읽는 중…";
            var (outcome, _) = await QueryAsync(false, _cts.Token);
            // 버전도 함께 읽습니다 — 아무 답이 없으면 '미지원'이라 하지 않습니다.
            await QueryVersionAsync(false, _cts.Token);
            StatusText = outcome switch
            {
                WwwImageReadOutcome.Record => "",
                WwwImageReadOutcome.NotSupported => "이 전광판은 웹 화면 업데이트를 지원하지 않습니다.",
                _ => "응답이 없습니다 — 연결을 확인하세요.",
            };
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 전광판 결과 조회(0x9E W4) 하나 — 결과를 「기록 있음 / 미지원 / 확인 안 됨」으로 분류해 돌려줍니다.
    /// quiet=true 는 재부팅 뒤 폴링용으로, 기록과 미확인 로그를 남기지 않습니다.
    /// compareLabel 은 로그에서 img 를 어느 파일과 대조했는지 나타냅니다.
    /// </summary>
    private async Task<(WwwImageReadOutcome Outcome, WwwImageRecord? Record)> QueryAsync(bool quiet, CancellationToken ct, string compareLabel = "선택 파일")
    {
        var result = await _messageService.SendAsciiCategoryAsync("W4", "", ct, null, false, "웹 화면 결과 조회", null, false, false, quiet);
        // A failed send is passed on as null, so it is classified as no response rather than not
        // supported.
        var outcome = ClassifyWwwImageRead(result.IsSuccess ? result.Value : null, out var rec);
        switch (outcome)
        {
            case WwwImageReadOutcome.Record:
                if (!quiet) _logService.Info("[W4] " + FormatRecord(rec!, _fileSha16, compareLabel));
                // The result line is shown only for negative res. Res 1 (success) and 0 (no
                // record) stay hidden.
                IsResultVisible = rec!.Res < 0;
                ResultText = IsResultVisible ? ResultLabel(rec.Res) : "";
                break;
            case WwwImageReadOutcome.NotSupported:
                IsResultVisible = false;
                ResultText = "";
                _logService.Warn("[W4] 이 전광판은 웹 화면 결과 조회 미지원 (F — 0x9E 이전 펌웨어·비P4 보드)");
                break;
            default:
                // 「미지원」과 「무응답」은 현장 진단에서 다릅니다.
                IsResultVisible = false;
                ResultText = "";
                if (!quiet) _logService.Warn("[W4] 읽기 미확인 — 응답 없음·에코·비정상");
                break;
        }
        return (outcome, rec);
    }

    /// <summary>전광판 버전 조회(0x9F W5) 하나 — 버전을 「표시 / 미지원 / 확인 안 됨」으로 분류해 돌려줍니다.</summary>
    private async Task<WwwImageReadOutcome> QueryVersionAsync(bool quiet, CancellationToken ct)
    {
        var result = await _messageService.SendAsciiCategoryAsync("W5", "", ct, null, false, "웹 화면 버전 조회", null, false, false, quiet);
        var outcome = ClassifyWwwVersionRead(result.IsSuccess ? result.Value : null, out var ver);
        VersionText = FormatVersion(outcome, ver);
        if (!quiet)
        {
            if (outcome == WwwImageReadOutcome.Record) _logService.Info("[W5] 웹 화면 버전 — " + VersionText);
            else if (outcome == WwwImageReadOutcome.NotSupported) _logService.Info("[W5] 이 전광판 펌웨어는 웹 화면 버전 조회를 지원하지 않습니다 (V4.3.0 이전)");
            else _logService.Warn("[W5] 버전 읽기 미확인 — 응답 없음·에코·비정상");
        }
        return outcome;
    }

    /// <summary>
    /// 전광판 버전 응답(0x9F W5) 해석.
    /// {"ver":"..."} = 기록 읽기 / F(0x9F 이전 펌웨어) = 미지원 / 그 밖 = 확인 안 됨.
    /// </summary>
    public static WwwImageReadOutcome ClassifyWwwVersionRead(AsciiCategoryResult? result, out string? ver)
    {
        ver = null;
        if (result is null) return WwwImageReadOutcome.NoResponseOrUnknown;
        var parsed = result.Parsed;
        if (!string.Equals(parsed.MsgType, "W5", StringComparison.Ordinal)) return WwwImageReadOutcome.NoResponseOrUnknown;
        // Result and Data are joined so the reply is judged whole, however it was split between
        // the two fields.
        var data = (parsed.Result + parsed.Data).Trim();
        // A bare "F", or "F" followed by one digit, is the not-supported reply. Anything else that
        // fails to parse counts as unconfirmed.
        if (data == "F" || (data.Length == 2 && data[0] == 'F' && char.IsDigit(data[1])))
            return WwwImageReadOutcome.NotSupported;
        // The raw JSON body is preferred when present. Without it, the joined text is parsed
        // instead.
        if (!TryParseWwwVersion(result.Json?.RawJson ?? data, out ver)) return WwwImageReadOutcome.NoResponseOrUnknown;
        return WwwImageReadOutcome.Record;
    }

    /// <summary>{"ver":"..."} 에서 버전을 꺼냅니다 — ver 가 없거나 문자열이 아니면 false.</summary>
    public static bool TryParseWwwVersion(string? text, out string? ver)
    {
        ver = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string trimmed = text.TrimStart();
        if (!trimmed.StartsWith('{')) return false;
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("ver", out var vEl) || vEl.ValueKind != JsonValueKind.String) return false;
            // A JSON null string becomes "", which FormatVersion shows as having no version
            // marking.
            ver = vEl.GetString() ?? "";
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>버전 조회 결과 한 줄.</summary>
    public static string FormatVersion(WwwImageReadOutcome outcome, string? ver) => outcome switch
    {
        WwwImageReadOutcome.Record => string.IsNullOrWhiteSpace(ver) ? "표기 없음 (이미지에 .ver 파일이 없습니다)" : ver,
        WwwImageReadOutcome.NotSupported => "미지원 (전광판 펌웨어 V4.3.0 이전)",
        _ => "확인 안 됨",
    };

    /// <summary>
    /// 전광판 결과 응답(0x9E W4) 해석.
    /// {"res","ms","size","sha","img"} = 기록 읽기 / F(0x9E 이전 펌웨어·비P4) = 미지원 / 그 밖 = 확인 안 됨.
    /// </summary>
    public static WwwImageReadOutcome ClassifyWwwImageRead(AsciiCategoryResult? result, out WwwImageRecord? rec)
    {
        rec = null;
        if (result is null) return WwwImageReadOutcome.NoResponseOrUnknown;
        var parsed = result.Parsed;
        if (!string.Equals(parsed.MsgType, "W4", StringComparison.Ordinal)) return WwwImageReadOutcome.NoResponseOrUnknown;
        var data = (parsed.Result + parsed.Data).Trim();
        if (data == "F" || (data.Length == 2 && data[0] == 'F' && char.IsDigit(data[1]))) return WwwImageReadOutcome.NotSupported;
        if (!TryParseWwwRecord(result.Json?.RawJson ?? data, out rec)) return WwwImageReadOutcome.NoResponseOrUnknown;
        return WwwImageReadOutcome.Record;
    }

    /// <summary>{"res","ms","size","sha","img"} — res 가 없거나 형식이 다르면 false.</summary>
    public static bool TryParseWwwRecord(string? text, out WwwImageRecord? rec)
    {
        rec = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string trimmed = text.TrimStart();
        if (!trimmed.StartsWith('{')) return false;   // 본문 앞 공백은 잘라 냅니다.
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // Res must be a JSON number that fits in Int32, or the reply is unconfirmed. The other
            // fields become null when missing or of the wrong kind.
            if (!root.TryGetProperty("res", out var resEl) || resEl.ValueKind != JsonValueKind.Number || !resEl.TryGetInt32(out int res)) return false;
            rec = new WwwImageRecord(res, Num(root, "ms"), Num(root, "size"), st(root, "sha"), st(root, "img"));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>성공 기준 = res 가 성공(1)이고 img 가 보낸 파일의 SHA-256 앞 16자와 같다.</summary>
    public static bool IsSuccess(WwwImageRecord rec, string? sentSha16)
        => rec.Res == 1 && sentSha16 is not null
           && string.Equals(rec.Img, sentSha16, StringComparison.OrdinalIgnoreCase);

    /// <summary>두 결과 레코드가 같은가 — a 가 null 이면 false.</summary>
    public static bool IsSameRecord(WwwImageRecord? a, WwwImageRecord? b) => a is not null && a == b;

    /// <summary>
    /// 이 레코드가 보낸 파일에 관한 것인가 — img 가 보낸 파일의 SHA-256 앞 16자와 같거나,
    /// 보내기 전에 받은 레코드(baseline)와 다르면 그렇습니다.
    /// </summary>
    public static bool IsAboutSentFile(WwwImageRecord rec, string? sentSha16, WwwImageRecord? baseline)
        => (sentSha16 is not null && string.Equals(rec.Img, sentSha16, StringComparison.OrdinalIgnoreCase))
           || !IsSameRecord(rec, baseline);

    /// <summary>파일에서 버전 표기를 찾습니다 — {"www_ver","built"} JSON 을 먼저 찾고, 없으면 .ver 파일 항목 뒤의 버전 문자열을 찾습니다.</summary>
    public static bool TryParseImageVersion(byte[] data, out string? version, out string? built)
    {
        version = built = null;
        // Latin1 maps every byte to exactly one char. Char indexes therefore equal byte offsets,
        // and no byte is replaced the way invalid UTF-8 would be.
        string text = Encoding.Latin1.GetString(data);
        // This matches only a brace pair with no nested braces that contains "www_ver" somewhere
        // inside it.
        var match = Regex.Match(text, "\\{[^{}]*\"www_ver\"[^{}]*\\}");
        if (match.Success)
        {
            try
            {
                using var doc = JsonDocument.Parse(match.Value);
                if (doc.RootElement.TryGetProperty("www_ver", out var ver) && ver.ValueKind == JsonValueKind.String)
                    version = ver.GetString();
                if (doc.RootElement.TryGetProperty("built", out var b) && b.ValueKind == JsonValueKind.String)
                    built = b.GetString();
            }
            catch (JsonException) { }
        }
        // 파일 이름 뒤에 바로 옵니다 — 앞이 인쇄 가능 아스키로 이어지면 다른 글자 뒤에 붙은 것입니다.
        if (string.IsNullOrWhiteSpace(version))
        {
            int at = text.IndexOf("@\0\0\u0004.ver", StringComparison.Ordinal);
            if (at >= 0)
            {
                // The search window is at most 1024 chars after the marker. Math.Min keeps the
                // window inside the text when the marker sits near the end.
                string window = text.Substring(at, Math.Min(1024, text.Length - at));
                // The version must start with a digit, run up to 31 printable ASCII chars and end
                // with a newline. For example, "1.2.3\n" gives "1.2.3", but in "x1.2.3\n" the
                // lookbehind rejects the '1' because it follows 'x'.
                var m = Regex.Match(window, "(?<![\\x21-\\x7e])(?<v>[0-9][\\x21-\\x7e]{0,30})\\n");
                if (m.Success) version = m.Groups["v"].Value;
            }
        }
        return !string.IsNullOrWhiteSpace(version);
    }

    /// <summary>파일에서 읽은 버전 한 줄 — 버전이 없으면 '전광판이 알려 주지 못합니다'.</summary>
    public static string FormatFileVersion(byte[] data)
    {
        if (!TryParseImageVersion(data, out string? version, out string? built))
            return "버전 표기 없음 — 올려도 전광판이 버전을 알려 주지 못합니다";
        return string.IsNullOrWhiteSpace(built) ? "버전 " + version : "버전 " + version + " · " + built;
    }

    /// <summary>파일 앞 64바이트에서 littlefs 슈퍼블록 필드(디스크 판본, 블록 크기·개수, 이름 길이 상한)를 읽습니다.</summary>
    public static bool TryParseLittleFs(byte[] data, out int diskMajor, out int diskMinor, out int blockSize, out int blockCount, out int nameMax)
    {
        diskMajor = diskMinor = blockSize = blockCount = nameMax = 0;
        // Fewer than 64 bytes cannot hold the window searched for the magic.
        if (data.Length < 64) return false;
        // magic 위치는 64바이트 창 안에서 찾습니다.
        int at = data.AsSpan(0, 64).IndexOf("littlefs"u8);
        // The bound asks for 36 bytes from the magic, which covers the four 4-byte fields read at
        // at+12 through at+27. A magic found near the end of the 64-byte window still passes,
        // because the reads go past the window into the rest of the file.
        if (at < 0 || at + (12 + 24) > data.Length) return false;
        int p = at + 12;
        uint diskVersion = BitConverter.ToUInt32(data, p);
        // The upper 16 bits are the major version and the lower 16 the minor. For example,
        // 0x00020001 gives 2.1.
        diskMajor = (int)(diskVersion >>> 16);
        diskMinor = (int)(diskVersion & 0xffff);
        blockSize = BitConverter.ToInt32(data, p + 4);
        blockCount = BitConverter.ToInt32(data, p + 8);
        nameMax = BitConverter.ToInt32(data, p + 12);
        return true;
    }

    /// <summary>
    /// 이미지 머리의 littlefs 옵션이 전광판 규격(이름 길이 64, 블록 4096, 디스크 판본 2.0~2.1)과 다르면 경고 문구 —
    /// 맞거나 슈퍼블록을 읽을 수 없으면 null.
    /// 다르다는 표시라도 전광판이 반드시 거부한다는 보장은 아닙니다.
    /// </summary>
    public static string? CheckImageOptions(byte[] data)
    {
        // An unreadable superblock gives no warning at all, not an error. The file stays valid
        // because the size check alone decides that.
        if (!TryParseLittleFs(data, out int diskMajor, out int diskMinor, out int blockSize, out int blockCount, out int nameMax)) return null;
        var notes = new System.Collections.Generic.List<string>();
        if (nameMax != 64) notes.Add($"이름 길이 상한 {nameMax}(규격 64)");
        if (blockSize != 4096) notes.Add($"블록 {blockSize}(규격 4096)");
        // Only major 2 with minor 0 or 1 passes. The minor comes from a 16-bit mask, so it is
        // never negative.
        if (diskMajor != 2 || diskMinor > 1) notes.Add($"디스크 판본 {diskMajor}.{diskMinor}(규격 2.0~2.1)");
        return notes.Count == 0
            ? null
            : string.Join(" · ", notes) + " — 전광판이 거부할 수 있습니다(res -13~-15). 펌웨어 빌드가 만든 www_fs.bin 을 쓰세요.";
    }

    /// <summary>SHA-256 앞 16자(소문자 16진) — 전광판이 돌려주는 img 와 대조합니다.</summary>
    public static string Sha256Prefix16(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).Substring(0, 16).ToLowerInvariant();

    public static string ResultLabel(int res) => res switch
    {
        1 => "성공",
        0 => "기록 없음(전송 중 전원이 꺼졌음) — 처음부터 다시 보내세요",
        -1 => "블록이 다 오지 않음 — 처음부터 다시 보내세요",
        -2 or -3 => "콘텐츠 목록 백업 실패 — 다시 보내고, 반복되면 R&D 에 문의",
        -11 => "크기가 틀림(512KB 아님) — 파일을 확인하세요",
        -12 => "웹 화면 이미지가 아님(펌웨어 bin 등) — 파일을 확인하세요",
        -13 or -14 or -15
            => "이미지 빌드 옵션이 전광판과 다름 — 펌웨어 빌드가 만든 www_fs.bin 을 쓰세요",
        -4 or -5 or -6 or -7
            => "쓰는 도중 실패 — R&D 에 문의하세요(웹 화면이 안 뜰 수 있음)",
        _ => "알 수 없는 결과",
    };

    /// <summary>로그 한 줄로 — compareLabel = 어느 파일과 대조하는지(보낸/선택).</summary>
    public static string FormatRecord(WwwImageRecord rec, string? sentSha16, string compareLabel = "보낸 파일")
    {
        // Null and empty img are told apart here for the same reason: a missing field marks older
        // firmware.
        string img = rec.Img switch
        {
            "" => "img 없음",
            null => "img 없음(구펌)",
            _ when sentSha16 != null =>
                $"img {rec.Img} ({compareLabel}과 {(string.Equals(rec.Img, sentSha16, StringComparison.OrdinalIgnoreCase) ? "일치" : "다름")})",
            _ => "img " + rec.Img,
        };
        string ms = rec.Ms is { } m ? $" · {m:N0}ms" : "";
        string size = rec.Size is { } s ? $" · {s:N0}B" : "";
        return $"res {rec.Res} {ResultLabel(rec.Res)}{ms}{size} · {img}";
    }

    /// <summary>확인 토스트·로그용 실패 문구.</summary>
    public static string FailureMessage(WwwImageRecord rec, string? sentSha16)
        => rec.Res != 1
            ? $"실패 (res {rec.Res}) — {ResultLabel(rec.Res)}"
            : "전광판이 다른 파일을 기록했습니다 — img " + (rec.Img ?? "(없음)") + ", 보낸 파일 " + (sentSha16 ?? "(없음)");

    private static long? Num(JsonElement o, string name)
        => o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : null;

    internal static string? st(JsonElement o, string name)
        => o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
