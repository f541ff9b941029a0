using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.Services.Transfer;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// 설정 ViewModel의 바탕 부분: 생성자(서비스 주입과 시작 시 불러오기), 다른 부분들이 함께 쓰는 필드·컬렉션·이벤트,
/// 그리고 그 부분들이 부르는 판정 함수들. 생성자는 WPF 타입을 만들지 않는다(시계 타이머는 처음 쓸 때 만든다).
/// </summary>
public partial class SettingsViewModel
{
    private readonly MessageService _messageService;
    private readonly LogService _logService;
    private readonly ConnectionService _connectionService;
    private readonly FirmwareService _firmwareService;
    private readonly DiagnosticsViewModel _diagnosticsVm;

    /// <summary>폰트 그룹·슬롯 설정 (미리보기 렌더러와 편집기가 읽는다).</summary>
    public FontSettingsViewModel FontVm { get; }

    /// <summary>화면구성 전송이 성공해 설정의 단·열이 확정됐을 때.</summary>
    public event Action? ScreenSizeApplied;
    /// <summary>
    /// In SendScreenLayoutSetup this fires right after ScreenSizeApplied whenever the send
    /// succeeded, whether or not the applied size could be verified.
    /// </summary>
    public event Action? ScreenSizeSent;

    /// <summary>API Key 최대 길이 (안내 문구 "8~32자").</summary>
    private const int ApiKeyMaxLength = 32;

    /// <summary>표출신호 필터 선택값을 저장하는 설정 키 앞부분 (뒤에 scan/data/… 축 이름).</summary>
    private const string FilterKeyPrefix = "signal_filter_";

    // 설정을 불러오는 동안 On…Changed 훅의 저장을 막는다.
    private bool _isLoadingSettings;

    // 보드기능설정(P0/B3) 읽기 시점의 값 — 쓰기 때 통신 속도 변경 확인에 쓴다(-1 = 읽지 않음).
    private int _readJ2BaudIndex = -1, _readJ3BaudIndex = -1, _readBh1BaudIndex = -1, _readDebugIndex = -1;
    private string _boardOptionHex = "00";
    private int _boardDebugRaw;

    // 마지막으로 보드에 적용된(또는 읽은) 색상모드 — 자동 전송 취소 시 되돌릴 값.
    private int _lastAppliedColorModeIndex = 1;

    // 선택한 펌웨어 파일 헤더의 종류(-1 = 인식 못 함)와 보드 종류(240 = 모델 검사 생략).
    private int _firmwareKind = -1;
    /// <summary>
    /// Starts at 0, so the model check runs until a file header sets 240.
    /// </summary>
    private int _firmwareBoardKind;

    // R2 unlock이 무장된 통신 대상 시그니처(null = 무장 안 됨).
    private string? _r2UnlockArmedTarget;

    // 표출신호 자동전송
    private DispatcherTimer? _autoTransferTimer;
    private int _autoTransferCurrentIndex;
    private bool _autoTransferPausedForSession;

    // 표출신호 필터
    private IReadOnlyList<SignalFilter.Row> _filterRows = [];
    private bool _filterInitialized;
    private bool _suppressFilterApply;
    /// <summary>
    /// Every SignalFilter.Field gets an empty collection up front. ChecksOf's indexer therefore
    /// never misses a defined field, and the filter window keeps binding to the same instances for
    /// the life of this view model.
    /// </summary>
    private readonly Dictionary<SignalFilter.Field, ObservableCollection<FilterCheckItem>> _filterChecks =
        Enum.GetValues<SignalFilter.Field>().ToDictionary(f => f, _ => new ObservableCollection<FilterCheckItem>());

    // 즐겨찾기 표출신호 이름
    private readonly HashSet<string> _favorites = new(StringComparer.Ordinal);

    // 시계 표시(ClockDisplayText)를 PC 시간으로 매초 갱신하는 타이머. 처음 Start/Stop할 때 만든다.
    private DispatcherTimer? _clockTimerInstance;
    /// <summary>
    /// A DispatcherTimer attaches to the dispatcher of the thread that creates it. Deferring
    /// creation keeps the constructor free of WPF objects.
    /// </summary>
    private DispatcherTimer _clockTimer => _clockTimerInstance ??= CreateClockTimer();

    /// <summary>표출신호 목록(필터·패턴명 모드 반영).</summary>
    public ObservableCollection<SignalRow> SignalDisplayNames { get; } = new();

    /// <summary>선택한 표출신호의 스캔 순서 선택지.</summary>
    public ObservableCollection<string> ScanOrderItems { get; } = new();

    [ObservableProperty]
    private bool _scanOrderEnabled;

    [ObservableProperty]
    private int _colorOrderIndex;

    [ObservableProperty]
    private int _bitsPerPixel;

    [ObservableProperty]
    private int _arrangement;

    public SettingsViewModel(
        SettingService settingService,
        MessageService messageService,
        LogService logService,
        ConnectionService connectionService,
        FirmwareService firmwareService,
        DiagnosticsViewModel diagnosticsVm,
        FontSettingsViewModel fontVm,
        TransferSessionService sessionService)
    {
        _settingService = settingService;
        _messageService = messageService;
        _logService = logService;
        _connectionService = connectionService;
        _firmwareService = firmwareService;
        _diagnosticsVm = diagnosticsVm;
        FontVm = fontVm;

        // 폰트·스케줄 전송 세션 동안 표출신호 자동전송을 멈췄다가 끝나면 잇는다.
        sessionService.SessionStarted += PauseAutoTransferForSession;
        sessionService.SessionEnded += ResumeAutoTransferAfterSession;

        // Favorites load first so that any SignalLabel built later in the constructor already
        // carries the star.
        LoadFavorites();
        // 생성된 setter는 값이 바뀔 때만 훅을 부르므로, 첫 선택(기본 인덱스)의 스캔 순서·메모를 여기서 채운다.
        OnSelectedSignalIndexChanged(SelectedSignalIndex);
        InitSignalFilter();
        LoadSettings();
    }

    private ObservableCollection<FilterCheckItem> ChecksOf(SignalFilter.Field field) => _filterChecks[field];

    private DispatcherTimer CreateClockTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => ClockDisplayText = FormatClock(DateTime.Now);
        return timer;
    }

    /// <summary>시계 표시 형식 — 컨트롤러 시간 읽기(<see cref="FormatAsciiTime"/>)와 같은 "2026-05-28 (목) 22:06:25".</summary>
    internal static string FormatClock(DateTime t) =>
        $"{t:yyyy-MM-dd} ({DowNames[(int)t.DayOfWeek]}) {t:HH:mm:ss}";

    /// <summary>표출신호 목록의 표시 문자열: 패턴명 모드면 위성 문자열, 헤더를 해석할 수 없는 구버전 신호는
    /// 구버전 표시, 그 밖에는 이름. 즐겨찾기는 앞에 ★.</summary>
    private string SignalLabel(SignalEntry s)
    {
        // Pattern-name mode only takes effect when the entry has a satellite string. Otherwise the
        // same name-or-unclassified choice as normal mode is made.
        string text = ShowSignalString && !string.IsNullOrEmpty(s.SignalString)
            ? s.SignalString
            : H2PatternValidator.TryParseHeader(s.SignalString, out _) ? s.Name : UnclassifiedLabel(s);
        // Favorites are matched by Name with ordinal comparison, so the star still appears when
        // the satellite string is shown instead.
        return _favorites.Contains(s.Name) ? "★ " + text : text;
    }

    /// <summary>
    /// 패턴명 모드: 같은 위성 문자열을 가진 항목을 하나로 합친다. 묶음의 대표는 <paramref name="preferredCatalogIndex"/>가
    /// 그 묶음에 있으면 그것, 아니면 처음 나온 항목. 문자열이 없는 항목은 그대로 두고, 순서는 묶음이 처음 나온 자리.
    /// </summary>
    internal static List<int> DedupePatternRows(List<int> catalogIdx, SignalEntry[] all, int preferredCatalogIndex)
    {
        // Example: catalogIdx [3,5,7,9] with strings A, empty, A, B and preferred 7 gives [7,5,9].
        // Every index must be valid for all.
        var result = new List<int>(catalogIdx.Count);
        var slotOf = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (int idx in catalogIdx)
        {
            string? pattern = all[idx].SignalString;
            if (string.IsNullOrEmpty(pattern))
                result.Add(idx);
            else if (!slotOf.TryGetValue(pattern, out int slot))
            {
                // The slot is recorded before Add, so it equals the position the representative
                // occupies in result.
                slotOf[pattern] = result.Count;
                result.Add(idx);
            }
            else if (idx == preferredCatalogIndex)
                result[slot] = idx;
        }
        return result;
    }

    /// <summary>색상모드 콤보 변경을 곧바로 보드에 보낼지: 조회 결과 반영(억제) 중이 아니고, H3로 보낼 수 있는 모드(0~2)일 때.
    /// 보드기능설정 초기화의 -1은 보내지 않는다.</summary>
    internal static bool ShouldAutoSendColorMode(int value, bool suppressed) =>
        !suppressed && value is >= 0 and <= 2;

    /// <summary>화면구성 전송 응답으로 적용값을 확인하지 못했을 때 H0 읽기로 다시 물을지 — H0는 신 명령이므로
    /// 신(Category) 경로로 보냈을 때만. 구(40) 경로의 보드는 H0 읽기가 없다.</summary>
    internal static bool ShouldReadBackAppliedSize(DispatchProtocol protocol, bool parsed) =>
        protocol == DispatchProtocol.Category && !parsed;

    /// <summary>
    /// H0 읽기 응답 판정. 응답이 없거나 H0가 아니면 Unverified, 'F'(신 명령 미지원)이면 Unsupported,
    /// JSON 본문이나 위치형 본문에서 단·열을 읽으면 Applied, 읽지 못하면 Unverified.
    /// </summary>
    internal static (ScreenSizeReadBackOutcome Outcome, (int rows, int cols)? Applied) ClassifyScreenSizeReadBack(
        string? msgType, string? result, string? data, string? rawJson, int cellPx)
    {
        if (!string.Equals(msgType, "H0", StringComparison.Ordinal))
            return (ScreenSizeReadBackOutcome.Unverified, null);
        // A null result or data counts as empty. Concatenating them catches a lone "F" in either
        // field.
        string payload = ((result ?? "") + (data ?? "")).Trim();
        if (payload == "F")
            return (ScreenSizeReadBackOutcome.Unsupported, null);
        (int rows, int cols)? size = !string.IsNullOrWhiteSpace(rawJson)
            ? TryModulesFromH0Json(rawJson, cellPx)
            : TryModulesFromH0Positional(payload, cellPx);
        // A non-blank rawJson commits to the JSON parse. A JSON failure yields Unverified without
        // trying the positional form.
        return size is { } s
            ? (ScreenSizeReadBackOutcome.Applied, s)
            : (ScreenSizeReadBackOutcome.Unverified, null);
    }

    /// <summary>H0 JSON 본문 {"h":가로px,"v":세로px,…}(숫자 또는 숫자 문자열) → (단, 열) 모듈 수. 둘 다 한 모듈 이상일 때만.</summary>
    internal static (int rows, int cols)? TryModulesFromH0Json(string rawJson, int cellPx)
    {
        try
        {
            // Callers pass non-blank text. Only JsonException is caught; the using disposes the
            // document's pooled buffers.
            using var doc = JsonDocument.Parse(rawJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Both keys are required. Example: {"h":"64","v":32} with cellPx 16 gives (2, 4).
            if (!TryJsonInt(doc.RootElement, "h", out int h) || !TryJsonInt(doc.RootElement, "v", out int v)) return null;
            return ToModules(h, v, cellPx);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>H0 위치형 본문 "HHHHVVVV[LL]"(가로px 4자리, 세로px 4자리 — 보낼 때와 같은 배치) → (단, 열).</summary>
    internal static (int rows, int cols)? TryModulesFromH0Positional(string payload, int cellPx)
    {
        string p = payload.Trim();
        // NumberStyles.None rejects signs and spaces. Characters after the first 8 are ignored.
        // Example: "0064003201" at 16 px gives (2, 4).
        if (p.Length < 8
            || !int.TryParse(p.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int h)
            || !int.TryParse(p.AsSpan(4, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int v))
            return null;
        return ToModules(h, v, cellPx);
    }

    private static (int rows, int cols)? ToModules(int hPx, int vPx, int cellPx)
    {
        // Guards against division by zero.
        if (cellPx <= 0) return null;
        // Integer division drops partial modules: 40 px / 16 gives 2, and 15 px gives 0, which
        // returns null.
        int rows = vPx / cellPx, cols = hPx / cellPx;
        return rows > 0 && cols > 0 ? (rows, cols) : null;
    }

    private static bool TryJsonInt(JsonElement obj, string key, out int value)
    {
        value = 0;
        if (!obj.TryGetProperty(key, out var e)) return false;
        return e.ValueKind switch
        {
            JsonValueKind.Number => e.TryGetInt32(out value),
            JsonValueKind.String => int.TryParse(e.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out value),
            _ => false,
        };
    }
}
