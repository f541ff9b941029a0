using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DibdProtocol.Codec;
using DibdProtocol.Protocol;

using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// 허브 모드 설정 뷰모델 — <c>H8</c>.
///
/// 전광판 고유 값(저장 DB). PC 운영 앱이 재부팅 뒤 이것을 보고 신호 드라이버·오버레이를 맞추므로,
/// 틀리면 신호가 들어도 표시가 망가진다 — 운영 중엔 바꾸지 않는 것이 원칙이다.
///
/// 근거: Device-Interface-Spec-v4.7.5 §3.14.4(H8). 읽기 응답 한 가지(<c>H8,{"saved":N,"applied":N}</c>),
/// 쓰기 응답 두 가지(성공 = <c>E?</c> 빈 응답+ACK, 미지원 = <c>F3</c>).
/// H8 쓰기는 즉시 재부팅이므로(§4.13.8) 응답이 뒤바뀌거나 누락될 수 있다 — 무응답은 실패로 보지 않고 다시 읽어 확인한다.
///
/// 재부팅: 전광판은 순차 NVRAM(<c>eeSeqWrite</c>) 완료 후에 재부팅한다(폴링 ESP·뷰어 E7과 동일 계열 —
/// <c>ScrollFontViewModel</c>의 사용자 펌웨어 분석 주석 참조). 따라서 「전송 ACK == 적용 완료」가 아니라
/// 전송 ACK 뒤 재부팅이 기다려진 다음에 <c>H8</c>을 다시 읽어 <c>applied</c>로 확인한다.
/// </summary>
public sealed partial class HubModeViewModel : ObservableObject
{
    /// <summary>직접 연결 — HUB75-1/2 단일·양면 드라이버.</summary>
    public const int DirectMode = 0;

    /// <summary>허브보드 — DBS540/DBS740. RS485 허브.</summary>
    public const int HubMode = 1;

    private const int RebootSettleMs = 3000;
    private const int ConfirmAttempts = 6;
    private const int ConfirmIntervalMs = 2000;

    private readonly MessageService _messageService;
    private readonly LogService _logService;
    private readonly CancellationTokenSource _cts = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(CanRead))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReadCommand))]
    private bool _isBusy;

    /// <summary>지원하지 않는 전광판이면 false — 적용 버튼을 막는다.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(IsUnsupportedNoteVisible))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _isSupported = true;

    /// <summary>전광판 저장 DB의 현재 값 — <c>null</c> = 아직 읽지 않음.</summary>
    [ObservableProperty]
    private int? _savedMode;

    /// <summary>
    /// null when not yet read, or when the reply had no integer applied value.
    /// </summary>
    [ObservableProperty]
    private int? _appliedMode;

    /// <summary>화면에 선택된 모드 — 기본은 <see cref="DirectMode"/> 표시이나 읽은 값으로 채운다.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirectSelected))]
    [NotifyPropertyChangedFor(nameof(IsHubSelected))]
    private int _selectedMode = DirectMode;

    public HubModeViewModel(MessageService messageService, LogService logService)
    {
        _messageService = messageService;
        _logService = logService;
    }

    public bool IsDirectSelected
    {
        get => SelectedMode == DirectMode;
        // A false assignment is ignored, so unchecking one radio button never changes the mode.
        // Only the newly checked one sets it.
        set { if (value) SelectedMode = DirectMode; }
    }

    public bool IsHubSelected
    {
        get => SelectedMode == HubMode;
        set { if (value) SelectedMode = HubMode; }
    }

    public bool CanApply => !IsBusy && IsSupported;
    public bool CanRead => !IsBusy;
    public bool IsUnsupportedNoteVisible => !IsSupported;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _boardValueText = "읽지 않음";

    public void Cancel() => _cts.Cancel();

    // ── 읽기 ─────────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanRead))]
    private async Task ReadAsync()
    {
        // Busy disables both commands, so a read cannot overlap a write or its confirmation loop.
        IsBusy = true;
        try
        {
            StatusText = "현재 값을 읽는 중…";
            var outcome = await QueryAsync(quiet: false, _cts.Token);
            StatusText = outcome switch
            {
                HubModeReadOutcome.Success => "현재 값을 읽었습니다.",
                HubModeReadOutcome.NotSupported => "이 전광판은 허브 모드를 지원하지 않습니다.",
                HubModeReadOutcome.OtherError => "전광판이 조회를 거부했습니다.",
                _ => "응답이 없습니다 — 연결을 확인하세요."
            };
        }
        catch (OperationCanceledException) { return; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// 한 번 조회해 <see cref="SavedMode"/>·<see cref="AppliedMode"/>에 반영한다. <paramref name="quiet"/>이면 확인 중
    /// 조회라 실패를 로그만 남기고 상태 글은 건드리지 않는다.
    /// </summary>
    private async Task<HubModeReadOutcome> QueryAsync(bool quiet, CancellationToken ct)
    {
        var read = await _messageService.SendAsciiCategoryAsync(
            "H8", "", ct, null, false, "허브 모드 읽기", null, false, false, quiet);

        var outcome = ClassifyHubModeRead(read.IsSuccess ? read.Value : null,
            out var saved, out var applied);

        switch (outcome)
        {
            case HubModeReadOutcome.Success:
                IsSupported = true;
                SavedMode = saved;
                AppliedMode = applied;
                // During confirmation this also moves the on-screen selection to the saved value
                // after each successful read.
                if (saved is { } s) SelectedMode = s;   // 화면 선택을 드라이버의 현재 값으로 맞춘다
                BoardValueText = FormatBoardValue(saved, applied);
                _logService.Info($"[H8] 허브 모드 — 저장 {ModeLabel(saved)} · 적용 중 {ModeLabel(applied)}");
                break;
            case HubModeReadOutcome.NotSupported:
                IsSupported = false;
                BoardValueText = "미지원";
                _logService.Warn("[H8] 이 전광판은 허브 모드 미지원 (F3 — 정상 응답: 옛 펌웨어·풀컬러·비P4 보드)");
                break;
            case HubModeReadOutcome.OtherError:
                _logService.Warn($"[H8] 읽기 거부 (본문='{BodyOf(read.IsSuccess ? read.Value : null)}')");
                break;
            default:
                // quiet only silences the no-answer warning. NotSupported and OtherError are
                // logged either way, and the state updates above still happen.
                if (!quiet)
                    _logService.Warn($"[H8] 읽기 미확인 (본문='{BodyOf(read.IsSuccess ? read.Value : null)}') — 응답 없음·에코·비정상");
                break;
        }
        return outcome;
    }

    // ── 적용 ─────────────────────────────────────────────────────────────

    /// <summary>
    /// H8 쓰기 뒤 전광판이 곧 재부팅하므로 <c>E?</c> 응답이 누락될 수 있다 — 무응답은 실패가 아니라 미확인으로 본다.
    /// 이어서 <c>eeSeqWrite</c> 완료와 재부팅을 기다렸다가 <c>H8</c>을 다시 읽어 <c>applied</c>를 확인한다 —
    /// 화면 선택이나 전송 ACK만으로 바뀐 것으로 표시하지 않는다.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        IsBusy = true;
        // Captured before any await because each confirmation read goes through QueryAsync, which
        // overwrites SelectedMode with the board's saved value. Confirming against the property
        // instead could compare against a changed value.
        var target = SelectedMode;
        try
        {
            StatusText = $"{ModeLabel(target)} 전송 중…";
            // The write runs with CancellationToken.None, so Cancel cannot abort it halfway. Once
            // the command is sent, only the confirmation that follows observes the view model's
            // token.
            var write = await _messageService.SendAsciiCategoryAsync(
                "H8", target.ToString(), CancellationToken.None, null, false,
                $"허브 모드 {ModeLabel(target)}", null, false, true, false);

            var writeOutcome = ClassifyHubModeWrite(
                write.IsSuccess ? write.Value : null,
                write.IsSuccess ? null : write.Error);

            switch (writeOutcome)
            {
                case HubModeWriteOutcome.Success:
                case HubModeWriteOutcome.SentUnconfirmed:
                    // Set even when the write was unconfirmed. AppliedMode keeps its old value, so
                    // the board text shows the pending-reboot form until a later read replaces
                    // both.
                    SavedMode = target;
                    BoardValueText = FormatBoardValue(SavedMode, AppliedMode);
                    _logService.Info(writeOutcome == HubModeWriteOutcome.Success
                        ? $"[H8] 허브 모드 {ModeLabel(target)} 전송 ACK — 전광판이 재부팅합니다"
                        : $"[H8] 허브 모드 {ModeLabel(target)} 전송 응답 미확인 — 전광판 재부팅 중일 수 있음(무응답 ≠ 실패)");
                    StatusText = "전송됨 — 전광판이 재부팅합니다. 적용 확인 중…";
                    await ConfirmAppliedAsync(target, _cts.Token);
                    break;
                case HubModeWriteOutcome.NotSupported:
                    IsSupported = false;
                    BoardValueText = "미지원";
                    StatusText = "이 전광판은 허브 모드를 지원하지 않습니다.";
                    _logService.Warn("[H8] 이 전광판은 허브 모드 미지원 (F3 — 정상 응답)");
                    DialogService.Instance.ShowToast("이 전광판은 허브 모드를 지원하지 않습니다", ToastType.Warning);
                    break;
                case HubModeWriteOutcome.ExplicitFailure:
                    StatusText = "전광판이 변경을 거부했습니다.";
                    _logService.Warn($"[H8] 허브 모드 변경 거부 (본문='{BodyOf(write.IsSuccess ? write.Value : null)}')");
                    DialogService.Instance.ShowToast("허브 모드 변경 실패 — 전광판이 거부했습니다", ToastType.Error);
                    break;
                default:
                    StatusText = "전송 실패 — 연결을 확인하세요.";
                    _logService.Error($"[H8] 허브 모드 전송 실패 — 명령 미도달: {write.Error}");
                    DialogService.Instance.ShowToast("허브 모드 전송 실패 — 연결 상태를 확인하세요", ToastType.Error);
                    break;
            }
        }
        catch (OperationCanceledException) { return; }
        finally { IsBusy = false; }
    }

    private async Task ConfirmAppliedAsync(int target, CancellationToken ct)
    {
        // eeSeqWrite 완료까지 적용 판정을 미룬다.
        await Task.Delay(RebootSettleMs, ct);

        // In the worst case this waits 3000 ms plus 5 gaps of 2000 ms, 13000 ms of delay in all,
        // plus the time of six reads. Only a Success with a matching applied value, or
        // NotSupported, ends the loop early. OtherError and no answer keep retrying.
        for (var attempt = 1; attempt <= ConfirmAttempts; attempt++)
        {
            // Cancellation surfaces as OperationCanceledException and is caught in ApplyAsync,
            // which returns without updating StatusText.
            ct.ThrowIfCancellationRequested();

            var outcome = await QueryAsync(quiet: true, ct);

            if (outcome == HubModeReadOutcome.Success && IsAppliedConfirmed(AppliedMode, target))
            {
                StatusText = $"적용 확인 — {ModeLabel(target)}";
                _logService.Info($"[H8] 허브 모드 적용 확인 — {ModeLabel(target)}");
                DialogService.Instance.ShowToast($"허브 모드 {ModeLabel(target)} 적용됨", ToastType.Success);
                return;
            }

            if (outcome == HubModeReadOutcome.NotSupported)
            {
                StatusText = "재부팅 뒤 전광판이 허브 모드를 지원하지 않는다고 답했습니다.";
                return;
            }

            StatusText = $"전광판 재부팅 대기 중… ({attempt}/{ConfirmAttempts})";
            _logService.Info($"[H8] 적용 확인 중 — 응답 대기 {attempt}/{ConfirmAttempts}");
            // No wait after the last attempt, so the failure message appears at once.
            if (attempt < ConfirmAttempts)
                await Task.Delay(ConfirmIntervalMs, ct);
        }

        StatusText = "적용을 아직 확인하지 못했습니다 — 잠시 후 「읽기」로 확인하세요.";
        _logService.Warn("[H8] 재부팅 후 적용 확인 실패 — 응답 없음 또는 applied 미갱신");
        DialogService.Instance.ShowToast("허브 모드 적용을 확인하지 못했습니다 — 잠시 후 읽기로 확인하세요", ToastType.Warning);
    }

    // ── 분류 (UI·IO 밖 — 유닛테스트) ─────────────────────────────────────

    /// <summary>
    /// <c>H8</c> 읽기 응답 분류. <see cref="AsciiCategoryResult"/>에서 JSON 또는 실패 본문으로 나눈다.
    /// 지원 판단: <c>F3</c> 응답(옛 펌웨어 400 = <c>F2</c>/<c>F3</c>, 풀컬러 404)은 보드가 H8을 모른다는 명시적 결론일 뿐
    /// 전송 실패가 아니다 — 무응답/타임아웃만 NoResponseOrUnknown.
    /// </summary>
    public static HubModeReadOutcome ClassifyHubModeRead(
        AsciiCategoryResult result, out int? saved, out int? applied)
    {
        saved = applied = null;
        // A failed send is passed in as null, so the read path never sees send errors directly.
        if (result is null) return HubModeReadOutcome.NoResponseOrUnknown;   // 본문 없음 — 무응답·에코·비정상

        var parsed = result.Parsed;
        if (!string.Equals(parsed.MsgType, "H8", StringComparison.Ordinal))
            return HubModeReadOutcome.NoResponseOrUnknown;

        // Result and Data are joined before trimming, so a code split across both fields, such as
        // F plus 3, still compares as F3.
        var body = (parsed.Result + parsed.Data).Trim();

        if (IsUnsupportedBody(body))
            return HubModeReadOutcome.NotSupported;           // 미지원 — 정상 응답

        // Must run after IsUnsupportedBody. Any two-character body starting with F matches here,
        // so F3 would otherwise be reported as OtherError instead of NotSupported.
        if (IsErrorBody(body))
            return HubModeReadOutcome.OtherError;

        // JSON: H8,{"saved":N,"applied":N}
        if (TryParseHubModeJson(result.Json?.RawJson ?? body, out saved, out applied))
            return HubModeReadOutcome.Success;

        return HubModeReadOutcome.NoResponseOrUnknown;
    }

    /// <summary>
    /// <c>H8</c> 쓰기 응답 분류 — Common §2.12·§3.14.4: 성공 = <c>E?</c> 빈 응답+ACK(0x11 prefix 283B),
    /// 미지원 = <c>F3</c>. 송신 실패(전송 오류)와 무응답을 미지원과 섞지 않는다.
    /// JSON이나 ACK 없음은 적용 완료로 보지 않는다 — 호출자가 재확인한다.
    /// </summary>
    public static HubModeWriteOutcome ClassifyHubModeWrite(
        AsciiCategoryResult result, string? sendError)
    {
        if (result is null)
        {
            // Only a send failure that the shared classifier treats as sent-but-unconfirmed
            // becomes SentUnconfirmed. Every other null result means the command did not reach the
            // board.
            return MessageService.ClassifyFromSendFailure(sendError) == FactoryResetOutcome.SentUnconfirmed
                ? HubModeWriteOutcome.SentUnconfirmed
                : HubModeWriteOutcome.TransportFailure;
        }

        var parsed = result.Parsed;
        if (!string.Equals(parsed.MsgType, "H8", StringComparison.Ordinal))
            return HubModeWriteOutcome.SentUnconfirmed;

        var body = (parsed.Result + parsed.Data).Trim();

        if (IsUnsupportedBody(body))
            return HubModeWriteOutcome.NotSupported;

        // A JSON body after a write also counts as success. The caller still re-reads applied
        // before reporting the change as done.
        if (TryParseHubModeJson(result.Json?.RawJson ?? body, out _, out _))
            return HubModeWriteOutcome.Success;

        // Any ACK kind other than Success or Failure falls back to SentUnconfirmed, so the caller
        // still attempts confirmation.
        return AsciiAck11a.Classify(result, body) switch
        {
            AsciiAckKind.Success => HubModeWriteOutcome.Success,
            AsciiAckKind.Failure => HubModeWriteOutcome.ExplicitFailure,
            _ => HubModeWriteOutcome.SentUnconfirmed,
        };
    }

    /// <summary>보드가 H8을 모른다는 명시적 응답 — F3(정상), F(옛 펌웨어 400).</summary>
    public static bool IsUnsupportedBody(string body) => body == "F3" || body == "F";

    /// <summary>다른 F계열 명시적 실패 — F1/F2.</summary>
    private static bool IsErrorBody(string body) => body.Length == 2 && body[0] == 'F';

    /// <summary>
    /// <c>{"saved":N,"applied":N}</c> 파싱 — <c>saved</c>는 정수 필수, <c>applied</c> 없거나 다른 타입이면 <c>null</c>
    /// (판단: <c>saved</c>만으로도 화면은 맞출 수 있다). <c>F3</c> 응답(옛 펌웨어 400은 <c>{"msgType":"F2"}</c>, 404는 <c>{"msgType":"F3"}</c>)은 false.
    /// </summary>
    public static bool TryParseHubModeJson(string? text, out int? saved, out int? applied)
    {
        saved = applied = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var t = text.TrimStart();
        // Leading whitespace is allowed, but anything other than an object start, such as a bare
        // F3, is rejected before parsing.
        if (!t.StartsWith('{')) return false;

        try
        {
            using var doc = JsonDocument.Parse(t);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;

            // saved must be an Int32. A missing, non-number or fractional value rejects the whole
            // reply, while applied is optional and stays null.
            if (!root.TryGetProperty("saved", out var sv)
                || sv.ValueKind != JsonValueKind.Number
                || !sv.TryGetInt32(out var s))
                return false;

            saved = s;

            if (root.TryGetProperty("applied", out var ap)
                && ap.ValueKind == JsonValueKind.Number
                && ap.TryGetInt32(out var a))
                applied = a;

            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as false rather than thrown.
            return false;
        }
    }

    /// <summary>적용 확인을 완료할 수 있는 조건 — <c>applied == requested</c>.</summary>
    public static bool IsAppliedConfirmed(int? applied, int target) => applied == target;

    /// <summary>사람이 읽는 모드 이름.</summary>
    public static string ModeLabel(int? mode) => mode switch
    {
        DirectMode => "직접 연결 (HUB75-1/2)",
        HubMode => "허브보드 (DBS540/DBS740)",
        null => "—",
        _ => $"알 수 없음 ({mode})"
    };

    /// <summary>현재 표시 문자열 — 저장값과 적용 중 값이 다르면 재부팅 대기 사실을 드러낸다.</summary>
    public static string FormatBoardValue(int? saved, int? applied)
    {
        if (saved is null) return "읽지 않음";
        // Example: saved 1 and applied 0 give the reboot-pending text. When applied is null or
        // equal to saved, only the saved label is shown.
        return applied is { } a && a != saved
            ? $"저장 {ModeLabel(saved)} — 지금은 {ModeLabel(applied)} (재부팅 후 적용)"
            : ModeLabel(saved);
    }

    private static string BodyOf(AsciiCategoryResult? r) =>
        r is null ? "" : (r.Parsed.Result + r.Parsed.Data).Trim();
}

/// <summary>읽기 분류 — <see cref="HubModeViewModel.ClassifyHubModeRead"/>.</summary>
public enum HubModeReadOutcome
{
    /// <summary>정상 응답 — JSON을 읽었다.</summary>
    Success,
    /// <summary>이 보드는 H8을 명시적으로 지원하지 않는다.</summary>
    NotSupported,
    /// <summary>다른 명시적 거부.</summary>
    OtherError,
    /// <summary>타임아웃·에코·비정상 응답 — 결론을 낼 수 없다.</summary>
    NoResponseOrUnknown
}

/// <summary>쓰기 분류 — <see cref="HubModeViewModel.ClassifyHubModeWrite"/>.</summary>
public enum HubModeWriteOutcome
{
    /// <summary>정상 응답(JSON) 또는 성공 ACK(<c>E?</c> prefix 283B).</summary>
    Success,
    /// <summary>보드가 명시적으로 미지원(<c>F3</c>).</summary>
    NotSupported,
    /// <summary>보드가 명시적으로 거부(<c>F1</c>/<c>F2</c> 등).</summary>
    ExplicitFailure,
    /// <summary>송신 후 타임아웃·에코 — 전광판 재부팅 중일 수 있다.</summary>
    SentUnconfirmed,
    /// <summary>소켓 송신 실패(전송 오류) — 명령 미도달.</summary>
    TransportFailure
}
