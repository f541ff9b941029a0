/*
 * Backs a display-message simulator screen. It holds one editor's worth of message attributes in
 * observable properties, turns them into a DisplayMessageSpec, and builds HEX payloads or ASCII
 * envelope strings from it for the preview text, for sending, and for a separate preview window.
 * Settings are kept per slot in _slots, keyed by the message type digits plus the section digit.
 * Changing the type, page or section goes through SwitchSlot, which saves the editor into its slot
 * and loads the target slot. The _initializing flag stops preview rebuilding and slot switching
 * while fields are set in bulk. Slots and the current selection persist through SettingService via
 * SaveAllSlots and LoadAllSlots.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.Services.Preview;
using DalnoDex.Desktop.Views;
using DibdProtocol.Codec;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.ViewModels;

public partial class SimulatorViewModel : ObservableObject
{
    /// <summary>
    /// Per-slot copy of the editor state. Dropdown choices are stored as their ComboItem keys
    /// rather than item instances, so they can be written to settings as strings and matched back
    /// against rebuilt collections by key.
    /// </summary>
    public record SlotSettings(
        string? RepeatKey, int DisplayMethodIndex, int EncodingIndex, string? FontSizeKey,
        int FontGroupIndex, string? EntranceEffectKey, string? EntranceDirectionKey,
        string? ExitEffectKey, string? ExitDirectionKey, string? SpeedKey, string? HoldTimeKey,
        string? StartXKey, string? EndXKey, string? StartYKey, string? EndYKey,
        string? BackgroundImageKey, int TextColorIndex, int TextBgColorIndex,
        string HexTextColor, string HexBgColor, string MessageText);

    private readonly SettingService _settingService;
    private readonly MessageService _messageService;
    private readonly LogService _logService;
    private readonly ConnectionService _connectionService;
    /// <summary>
    /// Slot store keyed by type digits followed by a section digit. Realtime section 2 is "02",
    /// page 3 section 0 is "30", and page 10 section 1 is "101". Keys never collide because
    /// realtime keys always have two characters, page 1–9 keys have two characters starting at 1,
    /// and page 10 keys have three.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, SlotSettings> _slots = new();
    /// <summary>
    /// Key of the slot the editor currently shows. SaveCurrentSlot writes under this key, so it
    /// must still hold the old key when a switch saves.
    /// </summary>
    private string _currentSlotKey = "00";
    /// <summary>
    /// While true, UpdatePreview returns immediately and the type/page/section change hooks skip
    /// SwitchSlot. This lets bulk assignments run without saving half-loaded state into a slot.
    /// </summary>
    private bool _initializing;

    /// <summary>Snapshot of all 3 sections for PAGE message (HEX protocol CMD=0x97).</summary>
    public SlotSettings?[] SnapshotPageSlots(int page)
    {
        // 현재 활성 섹션도 스냅샷에 포함되도록 저장.
        SaveCurrentSlot();
        var arr = new SlotSettings?[3];
        for (int s = 0; s < 3; s++)
        {
            // Builds the same key format as GetSlotKey. Page 2 reads keys "20", "21" and "22";
            // page 0 reads the realtime slots.
            string key = $"{page}{s}";
            arr[s] = _slots.TryGetValue(key, out var slot) ? slot : null;
        }
        return arr;
    }

    /// <summary>
    /// Raised with the built HEX payload after a HEX send attempt, including one whose send threw,
    /// provided the payload was built.
    /// </summary>
    public event Action<byte[]>? HexMessageSent;
    /// <summary>
    /// Raised with the packet text and a source label after ASCII sends from this screen, from
    /// direct sends, and from the multi-message dialog.
    /// </summary>
    public event Action<string, string>? AsciiMessageSent;

    /// <summary>Snapshot of the currently-active display message slot (PAGE: current page's first existing section).</summary>
    public ImmutableDictionary<byte, DisplayMessageSpec>? SnapshotActiveSections()
        => SnapshotPageSections(IsRealtimeMessage ? 0 : PageNumber);

    public ImmutableDictionary<byte, DisplayMessageSpec>? SnapshotPageSections(int page)
    {
        var slots = SnapshotPageSlots(page);
        // The page number is used directly as the header message type, and realtime is type 0.
        byte msgType = (byte)page;
        var builder = ImmutableDictionary.CreateBuilder<byte, DisplayMessageSpec>();
        for (byte s = 0; s < 3; s++)
        {
            var slot = slots[s];
            // Omits sections that are unset, set to repeat "Off", or have no text. The result can
            // therefore be empty, but it is never null.
            if (slot == null || slot.RepeatKey == "Off" || string.IsNullOrEmpty(slot.MessageText)) continue;
            // Keyed by section index 0–2, matching the Section field that SlotToDisplayMessageSpec
            // writes into the header.
            builder[s] = SlotToDisplayMessageSpec(slot, msgType, s);
        }
        return builder.ToImmutable();
    }

    #region 필드
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _statusText = "연결 안됨";
    [ObservableProperty] private bool _isHexProtocol = true;
    [ObservableProperty] private bool _isAsciiProtocol;
    [ObservableProperty] private string _asciiProtocolText = "";
    [ObservableProperty] private bool _isRealtimeMessage = true;
    [ObservableProperty] private bool _isPageMessage;
    /// <summary>
    /// One-based page number. PageNumberIndex exposes it zero-based for a combo box, and
    /// UpdatePageNumberItems keeps it within 1..PageMsgCount.
    /// </summary>
    [ObservableProperty] private int _pageNumber = 1;
    /// <summary>
    /// Section0..Section2 behave as a radio group. The change hooks clear the other two when one
    /// becomes true, and exactly one true flag selects section 0, 1 or 2 in every mapping below.
    /// </summary>
    [ObservableProperty] private bool _section0 = true;
    [ObservableProperty] private bool _section1;
    [ObservableProperty] private bool _section2;
    [ObservableProperty] private int _displayMethodIndex;
    [ObservableProperty] private int _encodingIndex;
    [ObservableProperty] private int _fontGroupIndex;
    [ObservableProperty] private int _textColorIndex = 1;
    [ObservableProperty] private int _textBgColorIndex;
    /// <summary>
    /// Per-character foreground digits, passed with the message text to
    /// CharColorCodec.FromFgDigitString.
    /// </summary>
    [ObservableProperty] private string _hexTextColor = "1234567";
    /// <summary>
    /// Only the first character is used, as a digit for the text background colour. For example,
    /// "3" gives colour 3.
    /// </summary>
    [ObservableProperty] private string _hexBgColor = "0";
    [ObservableProperty] private bool _isSending;

    [ObservableProperty] private ComboItem? _selectedRepeat;
    [ObservableProperty] private ComboItem? _selectedEntranceEffect;
    [ObservableProperty] private ComboItem? _selectedEntranceDirection;
    [ObservableProperty] private ComboItem? _selectedExitEffect;
    [ObservableProperty] private ComboItem? _selectedExitDirection;
    [ObservableProperty] private ComboItem? _selectedSpeed;
    [ObservableProperty] private ComboItem? _selectedHoldTime;
    [ObservableProperty] private ComboItem? _selectedStartX;
    [ObservableProperty] private ComboItem? _selectedEndX;
    [ObservableProperty] private ComboItem? _selectedStartY;
    [ObservableProperty] private ComboItem? _selectedEndY;
    [ObservableProperty] private ComboItem? _selectedBackgroundImage;
    [ObservableProperty] private ComboItem? _selectedFontSize;
    [ObservableProperty] private string _messageText = "12ab가나다";

    [ObservableProperty] private string _protocolPreview = "";
    [ObservableProperty] private string _currentTimeText = "";
    /// <summary>
    /// Display size in 16-pixel units. The coordinate dropdowns and the preview LED size derive
    /// from these values.
    /// </summary>
    [ObservableProperty] private int _displayRows = 2;
    [ObservableProperty] private int _displayColumns = 6;
    [ObservableProperty] private int _bitsPerPixel = 1;

    public ObservableCollection<ComboItem> RepeatItems { get; } = new();
    public ObservableCollection<ComboItem> EntranceEffectItems { get; } = new();
    public ObservableCollection<ComboItem> EntranceDirectionItems { get; } = new();
    public ObservableCollection<ComboItem> ExitEffectItems { get; } = new();
    public ObservableCollection<ComboItem> ExitDirectionItems { get; } = new();
    public ObservableCollection<ComboItem> SpeedItems { get; } = new();
    public ObservableCollection<ComboItem> HoldTimeItems { get; } = new();
    public ObservableCollection<ComboItem> StartXItems { get; } = new();
    public ObservableCollection<ComboItem> EndXItems { get; } = new();
    public ObservableCollection<ComboItem> StartYItems { get; } = new();
    public ObservableCollection<ComboItem> EndYItems { get; } = new();
    public ObservableCollection<ComboItem> BackgroundImageItems { get; } = new();
    public ObservableCollection<ComboItem> PageNumberItems { get; } = new();
    public ObservableCollection<ComboItem> FontSizeItems { get; } = new();

    /// <summary>
    /// Zero-based view of PageNumber for index-bound combo boxes. Setting index 0 selects page 1.
    /// </summary>
    public int PageNumberIndex { get => PageNumber - 1; set => PageNumber = value + 1; }
    public ObservableCollection<LogEntry> Logs => _logService.Logs;
    public LogService LogServiceInstance => _logService;

    /// <summary>
    /// The preview window and its view model are kept so later preview requests push frames into
    /// the open window instead of creating a new one. Both are cleared when the window closes.
    /// </summary>
    private PreviewWindow? _previewWindow;
    private PreviewViewModel? _previewVm;
    #endregion

    public SimulatorViewModel(
        ConnectionService connectionService,
        SettingService settingService,
        MessageService messageService,
        LogService logService,
        EventBus eventBus)
    {
        _settingService = settingService;
        _messageService = messageService;
        _logService = logService;
        _connectionService = connectionService;

        // Updates the connection status text. A TransportInfo of "NO_RESPONSE:port" shows only the
        // part after the prefix in the no-response message.
        eventBus.Subscribe<ConnectionChangedEvent>(e =>
        {
            IsConnected = e.IsConnected;
            if (e.IsConnected)
                StatusText = $"연결됨 ({e.TransportInfo})";
            else if (e.TransportInfo.StartsWith("NO_RESPONSE:", StringComparison.Ordinal))
                StatusText = $"응답 없음 ({e.TransportInfo["NO_RESPONSE:".Length..]})";
            else
                StatusText = "연결 안됨";
        });

        // 환경설정에서 페이지수/표시행/표시열 변경 시 드롭다운/프리뷰/좌표값 즉시 반영.
        eventBus.Subscribe<SettingsChangedEvent>(e =>
        {
            // The page count setting changed, so the page list is rebuilt. This may reset
            // PageNumber to 1.
            if (e.Key == "pageMsgCnt")
                UpdatePageNumberItems();

            // Assigning DisplayRows/DisplayColumns fires their change hooks, which rebuild the
            // coordinate dropdowns and reset the coordinate selections to 0.
            if (e.Key is "displayRowSize" or "displayColumnSize")
            {
                var settings = _settingService.Current;
                DisplayRows = settings.DisplayRowSize;
                DisplayColumns = settings.DisplayColumnSize;
            }
        });

        // 실시간 시간 표시.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // DispatcherTimer ticks on the UI thread, so the bound property can be set directly. The
        // day name in "(ddd)" follows the current culture.
        timer.Tick += (_, _) =>
            CurrentTimeText = DateTime.Now.ToString("yy-MM-dd (ddd) HH:mm:ss");
        timer.Start();
        // Set once immediately so the clock is not blank during the first second.
        CurrentTimeText = DateTime.Now.ToString("yy-MM-dd (ddd) HH:mm:ss");

        var settings = _settingService.Current;
        // Assigned to the backing fields so OnDisplayRowsChanged/OnDisplayColumnsChanged don't run
        // yet. InitializeCollections builds the coordinate lists from these values.
        _displayRows = settings.DisplayRowSize;
        _displayColumns = settings.DisplayColumnSize;
        // Collections must exist before LoadAllSlots, because restoring a slot looks items up by
        // key and indexes item [0] as a fallback.
        _initializing = true;
        InitializeCollections();
        LoadAllSlots();
        _initializing = false;
        // First real preview, built after _initializing is cleared so the restored or default
        // state is shown.
        UpdatePreview();
    }

    #region COD 드롭다운 초기화
    /// <summary>
    /// Fills every dropdown and picks a default for each. Setting a Selected* property here fires
    /// its change hook, but UpdatePreview is suppressed because the constructor has _initializing
    /// set.
    /// </summary>
    private void InitializeCollections()
    {
        // Page numbers — environment setting pageMsgCnt (1~10)
        UpdatePageNumberItems();

        // 표시반복: "On"="무한반복", "Off"="표시안함", "1"~"10", "20"~"90" (10씩 건너뜀).
        RepeatItems.Add(new ComboItem("On", "무한반복"));
        // The list is On, Off, 1..10 and 20..90 in steps of 10, for 20 items.
        // SlotToDisplayMessageSpec turns On into 99, Off into 0, and numeric keys into their own
        // value.
        RepeatItems.Add(new ComboItem("Off", "표시안함"));
        for (int i = 1; i <= 10; i++) RepeatItems.Add(new ComboItem(i.ToString(), $"{i}회"));
        for (int i = 20; i <= 90; i += 10) RepeatItems.Add(new ComboItem(i.ToString(), $"{i}회"));
        SelectedRepeat = RepeatItems[0];

        // 입장효과 — item[0] = "정지"(staticEffect) — MDC 퀵템플릿 호환 (camelCase 키)
        EntranceEffectItems.Add(new ComboItem("staticEffect", "정지"));
        EntranceEffectItems.Add(new ComboItem("move", "이동"));
        EntranceEffectItems.Add(new ComboItem("wipe", "와이프"));
        EntranceEffectItems.Add(new ComboItem("blind", "블라인드"));
        EntranceEffectItems.Add(new ComboItem("curtainEffect", "커튼"));
        EntranceEffectItems.Add(new ComboItem("zoomEffect", "줌"));
        EntranceEffectItems.Add(new ComboItem("rotateEffect", "회전"));
        EntranceEffectItems.Add(new ComboItem("backgroundFlash", "배경플래시"));
        EntranceEffectItems.Add(new ComboItem("textFlash", "텍스트플래시"));
        EntranceEffectItems.Add(new ComboItem("3DEffect", "3D효과"));
        SelectedEntranceEffect = EntranceEffectItems[0];

        // 퇴장효과 = 사용안함 + 입장효과 목록 (staticEffect 포함, COD에서 즉시처럼 동작)
        ExitEffectItems.Add(new ComboItem("noEffect", "사용안함"));
        // The exit list reuses the same ComboItem instances as the entrance list, behind a leading
        // noEffect entry.
        foreach (var item in EntranceEffectItems)
            ExitEffectItems.Add(item);
        SelectedExitEffect = ExitEffectItems.FirstOrDefault(x => x.Key == "staticEffect") ?? ExitEffectItems[0];

        // 폰트크기 — 12/14 단계 + 픽셀 단위 (20픽셀 ~ 64픽셀, 4픽셀 단위)
        FontSizeItems.Add(new ComboItem("12", "12픽셀"));
        FontSizeItems.Add(new ComboItem("14", "14픽셀"));
        FontSizeItems.Add(new ComboItem("16", "16픽셀(기본)"));
        // Together with 12, 14 and 16 this gives 15 sizes: 12, 14, 16, 20, 24, …, 64. Index 2 is
        // the 16-pixel default used as the fallback throughout.
        for (int px = 20; px <= 64; px += 4)
            FontSizeItems.Add(new ComboItem(px.ToString(), $"{px}픽셀"));
        SelectedFontSize = FontSizeItems[2];

        // 배경이미지 — 사용안함 + 이미지 1~255 (MDC GetBackGroundImageAlias 와 동일 레이아웃)
        BackgroundImageItems.Add(new ComboItem("notUsed", "사용안함"));
        // Item keys are the image number as text, so the header's BackgroundImage byte is that
        // number (1–255), and 0 for notUsed.
        for (int i = 1; i <= 255; i++)
            BackgroundImageItems.Add(new ComboItem(i.ToString(), $"이미지 {i}"));
        SelectedBackgroundImage = BackgroundImageItems[0];

        // 유지시간
        HoldTimeItems.Add(new ComboItem("0sec", "0초"));
        HoldTimeItems.Add(new ComboItem("1sec", "1초"));
        HoldTimeItems.Add(new ComboItem("2sec", "2초"));
        HoldTimeItems.Add(new ComboItem("4sec", "4초"));
        HoldTimeItems.Add(new ComboItem("5sec", "5초"));
        HoldTimeItems.Add(new ComboItem("7.5sec", "7.5초"));
        HoldTimeItems.Add(new ComboItem("10sec", "10초"));
        HoldTimeItems.Add(new ComboItem("15sec", "15초"));
        HoldTimeItems.Add(new ComboItem("20sec", "20초"));
        HoldTimeItems.Add(new ComboItem("30sec", "30초"));
        HoldTimeItems.Add(new ComboItem("40sec", "40초"));
        HoldTimeItems.Add(new ComboItem("2min", "2분"));
        HoldTimeItems.Add(new ComboItem("3min", "3분"));
        HoldTimeItems.Add(new ComboItem("5min", "5분"));
        HoldTimeItems.Add(new ComboItem("10min", "10분"));
        HoldTimeItems.Add(new ComboItem("30min", "30분"));
        HoldTimeItems.Add(new ComboItem("1hr", "1시간"));
        HoldTimeItems.Add(new ComboItem("3hr", "3시간"));
        HoldTimeItems.Add(new ComboItem("5hr", "5시간"));
        HoldTimeItems.Add(new ComboItem("9hr", "9시간"));
        // Keys are translated to header bytes by MakeEffectTimeByte. Anything other than the 4sec
        // default falls back to index 2, which is 2sec.
        SelectedHoldTime = HoldTimeItems.FirstOrDefault(x => x.Key == "4sec") ?? HoldTimeItems[2];

        // 속도 — 프로토콜별로 구성이 다름 (quick send 시 프로토콜 전환하면 다시 빌드)
        UpdateSpeedItems();

        // 좌표
        UpdateCoordinateItems();
        UpdateDirections(SelectedEntranceEffect, EntranceDirectionItems, v => SelectedEntranceDirection = v);
        UpdateDirections(SelectedExitEffect, ExitDirectionItems, v => SelectedExitDirection = v);
    }

    /// <summary>
    /// Clamps the configured page count to 1..10. A setting of 0 yields one page and 15 yields ten.
    /// If the current page no longer exists it drops back to page 1, which switches slots unless
    /// initializing.
    /// </summary>
    private void UpdatePageNumberItems()
    {
        int pageCount = _settingService.Current.PageMsgCount;
        if (pageCount < 1) pageCount = 1;
        if (pageCount > 10) pageCount = 10;
        PageNumberItems.Clear();
        for (int i = 1; i <= pageCount; i++)
            PageNumberItems.Add(new ComboItem(i.ToString(), i.ToString()));
        if (PageNumber > pageCount) PageNumber = 1;
        // PageNumberIndex is a plain computed property, so bindings are told explicitly to re-read
        // it after the list was replaced.
        OnPropertyChanged(nameof(PageNumberIndex));
    }

    /// <summary>
    /// Both lists have 21 entries. ASCII has 0, 5..95 in steps of 5, and 99. HEX has 0, 5..60 in
    /// steps of 5, 80..200 in steps of 20, and 255. The selected key becomes the EnterSpeed byte.
    /// </summary>
    private void UpdateSpeedItems()
    {
        SpeedItems.Clear();
        // 속도 순서는 MDC ComboBox AddString 인덱스 순서와 동일하게 (item 0=0, 1=5,... 19=95, 20=99(느림)).
        if (IsAsciiProtocol)
        {
            SpeedItems.Add(new ComboItem("0", "0(빠름)"));
            for (int i = 1; i < 20; i++)
                SpeedItems.Add(new ComboItem((5 * i).ToString(), (5 * i).ToString()));
            SpeedItems.Add(new ComboItem("99", "99(느림)"));
        }
        else
        {
            // HEX: 0, 5~60(5씩), 80~200(20씩), 255(느림)
            SpeedItems.Add(new ComboItem("0", "0(빠름)"));
            // i = 1..12 yields 5, 10, …, 60.
            for (int i = 1; i < 13; i++)
                SpeedItems.Add(new ComboItem((5 * i).ToString(), (5 * i).ToString()));
            // 4 .. 10 with step 20 → 80,100,...,200
            for (int i = 4; i < 11; i++)
                SpeedItems.Add(new ComboItem((20 * i).ToString(), (20 * i).ToString()));
            SpeedItems.Add(new ComboItem("255", "255(느림)"));
        }
        // Default: 20
        SelectedSpeed = SpeedItems.FirstOrDefault(x => x.Key == "20") ?? SpeedItems[0];
    }

    /// <summary>
    /// Start/end lists run from 0 to 16×size in 4-pixel steps. Six columns give 25 X values (0..96)
    /// and two rows give 9 Y values (0..32). Every rebuild resets all four selections to the first
    /// entry.
    /// </summary>
    private void UpdateCoordinateItems()
    {
        StartXItems.Clear(); EndXItems.Clear();
        StartYItems.Clear(); EndYItems.Clear();
        // 좌표는 4픽셀 단위 (열/행 하나 = 16픽셀)
        for (int i = 0; i <= 4 * DisplayColumns; i++)
        {
            string val = (4 * i).ToString();
            StartXItems.Add(new ComboItem(val, val));
            EndXItems.Add(new ComboItem(val, val));
        }
        for (int i = 0; i <= 4 * DisplayRows; i++)
        {
            string val = (4 * i).ToString();
            StartYItems.Add(new ComboItem(val, val));
            EndYItems.Add(new ComboItem(val, val));
        }
        SelectedStartX = StartXItems.Count > 0 ? StartXItems[0] : null;
        SelectedEndX = EndXItems.Count > 0 ? EndXItems[0] : null;
        SelectedStartY = StartYItems.Count > 0 ? StartYItems[0] : null;
        SelectedEndY = EndYItems.Count > 0 ? EndYItems[0] : null;
    }

    /// <summary>
    /// Replaces the direction list to match the chosen effect and selects its first entry. For
    /// noEffect, or an unknown key, the list stays empty and setSelected is not called, so the
    /// previous selection property keeps its value.
    /// </summary>
    private static void UpdateDirections(ComboItem effect, ObservableCollection<ComboItem> dirItems, Action<ComboItem?> setSelected)
    {
        dirItems.Clear();
        switch (effect.Key)
        {
            case "staticEffect": // 정지 — COD: 방향없음/밝아지며/어두워지며/좌우미러/상하미러
                dirItems.Add(new ComboItem("noDirection", "방향없음"));
                dirItems.Add(new ComboItem("brighten", "밝아지며"));
                dirItems.Add(new ComboItem("darken", "어두워지며"));
                dirItems.Add(new ComboItem("horizontalReflection", "좌우미러"));
                dirItems.Add(new ComboItem("verticalReflection", "상하미러"));
                break;
            case "move": case "wipe": case "blind":
                dirItems.Add(new ComboItem("left", "왼쪽"));
                dirItems.Add(new ComboItem("right", "오른쪽"));
                dirItems.Add(new ComboItem("up", "위"));
                dirItems.Add(new ComboItem("down", "아래"));
                break;
            case "curtainEffect":
                dirItems.Add(new ComboItem("horizontalOutward", "수평열림"));
                dirItems.Add(new ComboItem("horizontalInward", "수평닫힘"));
                dirItems.Add(new ComboItem("verticalOutward", "수직열림"));
                dirItems.Add(new ComboItem("verticalInward", "수직닫힘"));
                break;
            case "zoomEffect":
                dirItems.Add(new ComboItem("left", "왼쪽"));
                dirItems.Add(new ComboItem("right", "오른쪽"));
                dirItems.Add(new ComboItem("up", "위"));
                dirItems.Add(new ComboItem("down", "아래"));
                dirItems.Add(new ComboItem("Bottom-Right", "우하단"));
                break;
            case "rotateEffect":
                dirItems.Add(new ComboItem("counterclockwise1", "반시계1"));
                dirItems.Add(new ComboItem("clockwise1", "시계1"));
                dirItems.Add(new ComboItem("counterclockwise2", "반시계2"));
                dirItems.Add(new ComboItem("clockwise2", "시계2"));
                break;
            case "backgroundFlash":
                dirItems.Add(new ComboItem("red", "빨강"));
                dirItems.Add(new ComboItem("green", "초록"));
                dirItems.Add(new ComboItem("yellow", "노랑"));
                dirItems.Add(new ComboItem("white", "흰색"));
                dirItems.Add(new ComboItem("allSequential", "전체순차"));
                break;
            case "textFlash":
                dirItems.Add(new ComboItem("red", "빨강"));
                dirItems.Add(new ComboItem("green", "초록"));
                dirItems.Add(new ComboItem("yellow", "노랑"));
                dirItems.Add(new ComboItem("white", "흰색"));
                dirItems.Add(new ComboItem("allSequential", "전체순차"));
                dirItems.Add(new ComboItem("allSimultaneous", "전체동시"));
                break;
            case "3DEffect":
                dirItems.Add(new ComboItem("left", "왼쪽"));
                break;
            case "noEffect": // 퇴장 전용 — 별도 방향 없음
                break;
        }
        // The first entry is the default direction. For staticEffect it is noDirection, which maps
        // to effect byte 1.
        if (dirItems.Count > 0) setSelected(dirItems[0]);
    }
    #endregion

    #region COD 데이터 변환
    /// <summary>
    /// Maps an effect/direction key pair to the header effect byte. Each effect occupies a numbered
    /// block; for example, ("wipe","up") gives 14 and ("zoomEffect","Bottom-Right") gives 39.
    /// 3DEffect gives 54 with any direction, noEffect gives 0 with any direction, and every
    /// unmatched pair gives 122.
    /// </summary>
    private static byte MakeEffectByte(string effectKey, string directionKey)
    {
        return (effectKey, directionKey) switch
        {
            // COD staticEffect has 5 sub-directions: 방향없음(1)/밝아지며(2)/어두워지며(3)/좌우미러(4)/상하미러(5)
            ("staticEffect", "noDirection") => 1,
            ("staticEffect", "brighten") => 2,
            ("staticEffect", "darken") => 3,
            ("staticEffect", "horizontalReflection") => 4,
            ("staticEffect", "verticalReflection") => 5,
            ("move", "left") => 6, ("move", "right") => 7, ("move", "up") => 8, ("move", "down") => 9,
            ("wipe", "left") => 12, ("wipe", "right") => 13, ("wipe", "up") => 14, ("wipe", "down") => 15,
            ("blind", "left") => 18, ("blind", "right") => 19, ("blind", "up") => 20, ("blind", "down") => 21,
            ("curtainEffect", "horizontalOutward") => 24, ("curtainEffect", "horizontalInward") => 25,
            ("curtainEffect", "verticalOutward") => 26, ("curtainEffect", "verticalInward") => 27,
            ("zoomEffect", "left") => 35, ("zoomEffect", "right") => 36, ("zoomEffect", "up") => 37,
            ("zoomEffect", "down") => 38, ("zoomEffect", "Bottom-Right") => 39,
            // Import-CommandParser.cs:242 decodes 40=CW1, 41=CCW1, 42=CW2, 43=CCW2.
            // COD combo prints clockwise1/counterclockwise1/clockwise2/counterclockwise2 (and historically
            // counterclockwise1/clockwise1/...). Map each key to its true byte so round-trip via Import.cs preserves the choice.
            ("rotateEffect", "clockwise1") => 40, ("rotateEffect", "counterclockwise1") => 41,
            ("rotateEffect", "clockwise2") => 42, ("rotateEffect", "counterclockwise2") => 43,
            ("backgroundFlash", "red") => 44, ("backgroundFlash", "green") => 45, ("backgroundFlash", "yellow") => 46,
            ("backgroundFlash", "white") => 47, ("backgroundFlash", "allSequential") => 48,
            ("textFlash", "red") => 49, ("textFlash", "green") => 50, ("textFlash", "yellow") => 51,
            ("textFlash", "white") => 52, ("textFlash", "allSequential") => 53,
            ("3DEffect", _) => 54, ("textFlash", "allSimultaneous") => 55,
            ("noEffect", _) => 0,
            _ => 122,
        };
    }

    /// <summary>
    /// Durations up to 40 seconds encode as half-seconds: "7.5sec" gives 15 and "40sec" gives 80.
    /// Minute and hour keys take the fixed values 90–98. Unknown keys give 4, so the "2sec"
    /// fallback used by callers encodes as 4.
    /// </summary>
    private static byte MakeEffectTimeByte(string? key) => key switch
    {
        "0sec" => 0, "1sec" => 2, "2sec" => 4, "4sec" => 8, "5sec" => 10,
        "7.5sec" => 15, "10sec" => 20, "15sec" => 30, "20sec" => 40, "30sec" => 60,
        "40sec" => 80, "2min" => 90, "3min" => 91, "5min" => 92, "10min" => 93,
        "30min" => 94, "1hr" => 95, "3hr" => 96, "5hr" => 97, "9hr" => 98,
        _ => 4,
    };

    private static string MakeAsciiEffectCode(string effectKey, string dirKey)
    {
        // COD ASCII codes — each effect has 5 staticEffect sub-directions on consecutive codes:
        // 즉시:01(방향없음)/02(밝아지며)/03(어두워지며)/04(좌우미러)/05(상하미러)
        // Continues for other effects (move 06~09, wipe 12~15, etc.)
        return (effectKey, dirKey) switch
        {
            ("staticEffect", "noDirection") => "01",
            ("staticEffect", "brighten") => "02",
            ("staticEffect", "darken") => "03",
            ("staticEffect", "horizontalReflection") => "04",
            ("staticEffect", "verticalReflection") => "05",
            ("move", "left") => "06", ("move", "right") => "07", ("move", "up") => "08", ("move", "down") => "09",
            ("wipe", "left") => "12", ("wipe", "right") => "13", ("wipe", "up") => "14", ("wipe", "down") => "15",
            ("blind", "left") => "18", ("blind", "right") => "19", ("blind", "up") => "20", ("blind", "down") => "21",
            ("curtainEffect", "horizontalOutward") => "24", ("curtainEffect", "horizontalInward") => "25",
            ("curtainEffect", "verticalOutward") => "26", ("curtainEffect", "verticalInward") => "27",
            ("zoomEffect", "left") => "35", ("zoomEffect", "right") => "36", ("zoomEffect", "up") => "37",
            ("zoomEffect", "down") => "38", ("zoomEffect", "Bottom-Right") => "39",
            // COD list order (visual): 반시계1/시계1/반시계2/시계2
            // ASCII codes seeded at 40~43 by the partner OA converter:
            //   40 = 반시계1 (CCW1) / 41 = 시계1 (CW1) / 42 = 반시계2 (CCW2) / 43 = 시계2 (CW2)
            // combo keys 'counterclockwise1/clockwise1/...' historically named opposite; map to ASCII by visual meaning.
            ("rotateEffect", "counterclockwise1") => "40", ("rotateEffect", "clockwise1") => "41",
            ("rotateEffect", "counterclockwise2") => "42", ("rotateEffect", "clockwise2") => "43",
            ("backgroundFlash", "red") => "44", ("backgroundFlash", "green") => "45", ("backgroundFlash", "yellow") => "46",
            ("backgroundFlash", "white") => "47", ("backgroundFlash", "allSequential") => "48",
            ("textFlash", "red") => "49", ("textFlash", "green") => "50", ("textFlash", "yellow") => "51",
            ("textFlash", "white") => "52", ("textFlash", "allSequential") => "53",
            ("3DEffect", _) => "54", ("textFlash", "allSimultaneous") => "55",
            ("noEffect", _) => "00",
            _ => "57",
        };
    }

    private static string MakeAsciiHoldTimeCode(string key)
    {
        if (key.EndsWith("sec"))
        {
            double val = double.Parse(key.Replace("sec", ""), System.Globalization.CultureInfo.InvariantCulture);
            return ((int)(val * 2)).ToString("D2");
        }
        return key switch
        {
            "2min" => "90", "3min" => "91", "5min" => "92", "10min" => "93", "30min" => "94",
            "1hr" => "95", "3hr" => "96", "5hr" => "97", "9hr" => "98",
            _ => "04",
        };
    }

    /// <summary>
    /// Builds a DisplayMessageSpec from a stored slot instead of live UI properties, using the same
    /// field derivations as ToDisplayMessageSpec. The caller supplies the message type and section.
    /// </summary>
    public static DisplayMessageSpec SlotToDisplayMessageSpec(SlotSettings slot, byte msgType, byte section)
    {
        // Repeat count: "Off" gives 0, "On" gives 99, "30" gives 30, and a null or unparsable key
        // also gives 99.
        byte cd = slot.RepeatKey == "Off" ? (byte)0 : slot.RepeatKey == "On" ? (byte)99 : byte.TryParse(slot.RepeatKey, out var rv) ? rv : (byte)99;
        // Display method index 0 is sent as ApplyDisplay 1, and any other index as 0.
        byte applyDisplay = (byte)(slot.DisplayMethodIndex == 0 ? 1 : 0);
        // The encoding index is clamped to 0..3 before being cast to CharCode, so an out-of-range
        // stored value lands on the nearest end.
        var charCode = (CharCode)System.Math.Clamp(slot.EncodingIndex, 0, 3);
        // The pixel size goes through FontSizeMapper.PxToOpcode, with 16 when the key is missing
        // or not numeric.
        byte codFontLevel = FontSizeMapper.PxToOpcode(int.TryParse(slot.FontSizeKey, out var fpx) ? fpx : 16);
        byte enterEffect = MakeEffectByte(slot.EntranceEffectKey ?? "staticEffect", slot.EntranceDirectionKey ?? "noDirection");
        byte exitEffect = MakeEffectByte(slot.ExitEffectKey ?? "noEffect", slot.ExitDirectionKey ?? "");
        byte enterSpeed = (byte)(int.TryParse(slot.SpeedKey, out var s) ? s : 0);
        byte effectTime = MakeEffectTimeByte(slot.HoldTimeKey ?? "2sec");
        // Coordinate keys are pixel values in 4-pixel steps and are sent in 4-pixel units: a
        // StartX of "96" becomes 24.
        byte startX = (byte)(int.TryParse(slot.StartXKey, out var sx) ? sx / 4 : 0);
        byte startY = (byte)(int.TryParse(slot.StartYKey, out var sy) ? sy / 4 : 0);
        byte endX = (byte)(int.TryParse(slot.EndXKey, out var ex) ? ex / 4 : 0);
        byte endY = (byte)(int.TryParse(slot.EndYKey, out var ey) ? ey / 4 : 0);
        byte bgImage = (byte)(slot.BackgroundImageKey is null or "notUsed" ? 0 : int.TryParse(slot.BackgroundImageKey, out var bi) ? bi : 0);

        var header = new DisplayMessageHeader(
            MessageType: msgType, Section: section, Countdown: cd,
            ApplyDisplay: applyDisplay, CharCode: charCode, FontLevel: codFontLevel,
            EnterEffect: enterEffect, ExitEffect: exitEffect,
            FontGroup: 0, EnterSpeed: enterSpeed, EffectTime: effectTime,
            StartX: startX, StartY: startY, EndX: endX, EndY: endY, BackgroundImage: bgImage);

        // Index 1 maps to GroupB and index 2 to GroupA, not alphabetically. Index 3 maps to
        // GroupC, and 0 or anything else maps to the enum's default value. The header's own
        // FontGroup field is always written as 0; the group travels as the spec's separate
        // argument.
        var fontGroup = slot.FontGroupIndex switch
        {
            1 => DibdProtocol.Model.FontGroup.GroupB,
            2 => DibdProtocol.Model.FontGroup.GroupA,
            3 => DibdProtocol.Model.FontGroup.GroupC,
            _ => default(DibdProtocol.Model.FontGroup),
        };

        string content = slot.MessageText ?? string.Empty;
        string hexText = slot.HexTextColor ?? "1";
        string hexBg = slot.HexBgColor ?? "0";
        // The text colour is the low four bits of the colour index. TextBgColorIndex is not used
        // here; the background comes from the first character of HexBgColor instead.
        byte textColor = (byte)(slot.TextColorIndex & 0x0F);
        // The background is the first character's offset from '0', masked to four bits, so "5"
        // gives 5. An empty string gives 0.
        byte bgColor = hexBg.Length > 0 ? (byte)((hexBg[0] - '0') & 0x0F) : (byte)0;

        var perChar = CharColorCodec.FromFgDigitString(content, hexText);
        var text = new TextRun(content, perChar, textColor, bgColor);

        return new DisplayMessageSpec(header, text, fontGroup);
    }

    /// <summary>
    /// Live-UI counterpart of SlotToDisplayMessageSpec and the single source for HEX payloads,
    /// ASCII payloads and attribute strings. The message type is 0 for realtime or the page number,
    /// and the section comes from the radio flags.
    /// </summary>
    public DisplayMessageSpec ToDisplayMessageSpec()
    {
        byte typeCode = IsRealtimeMessage ? (byte)0 : (byte)PageNumber;
        byte sectionCode = (byte)(Section0 ? 0 : Section1 ? 1 : 2);

        // Same repeat mapping as for stored slots. A null SelectedRepeat, for example after a
        // failed key lookup, gives 99.
        byte cd = SelectedRepeat?.Key == "Off" ? (byte)0 : SelectedRepeat?.Key == "On" ? (byte)99 : byte.TryParse(SelectedRepeat?.Key, out var rv) ? rv : (byte)99;
        byte applyDisplay = (byte)(DisplayMethodIndex == 0 ? 1 : 0);
        var charCode = (CharCode)EncodingIndex;
        // COD fontSize 단계 → MDC opcode 는 클램프 인지형 매퍼 사용 (12, 14, 22(20px), 24(24px), ..., 64(192px))
        // 시뮬레이터 픽셀 세부값을 3-line 16-px 3x5 글리프에 잘못 매핑하면 잘린 glyph_16 이 보임.
        byte codFontLevel = FontSizeMapper.PxToOpcode(int.TryParse(SelectedFontSize?.Key, out var fpx) ? fpx : 16);
        byte enterEffect = MakeEffectByte(SelectedEntranceEffect?.Key ?? "staticEffect", SelectedEntranceDirection?.Key ?? "noDirection");
        byte exitEffect = MakeEffectByte(SelectedExitEffect?.Key ?? "noEffect", SelectedExitDirection?.Key ?? "");
        byte enterSpeed = (byte)(int.TryParse(SelectedSpeed?.Key, out var s) ? s : 0);
        byte effectTime = MakeEffectTimeByte(SelectedHoldTime?.Key ?? "2sec");
        byte startX = (byte)(int.TryParse(SelectedStartX?.Key, out var sx) ? sx / 4 : 0);
        byte startY = (byte)(int.TryParse(SelectedStartY?.Key, out var sy) ? sy / 4 : 0);
        byte endX = (byte)(int.TryParse(SelectedEndX?.Key, out var ex) ? ex / 4 : 0);
        byte endY = (byte)(int.TryParse(SelectedEndY?.Key, out var ey) ? ey / 4 : 0);
        // Key is null or "notUsed" gives 0. Otherwise the image number is parsed from the key.
        byte bgImage = (byte)(SelectedBackgroundImage?.Key is null or "notUsed" ? 0 : int.TryParse(SelectedBackgroundImage.Key, out var bi) ? bi : 0);

        var header = new DisplayMessageHeader(
            MessageType: typeCode, Section: sectionCode, Countdown: cd,
            ApplyDisplay: applyDisplay, CharCode: charCode, FontLevel: codFontLevel,
            EnterEffect: enterEffect, ExitEffect: exitEffect,
            FontGroup: 0, EnterSpeed: enterSpeed, EffectTime: effectTime,
            StartX: startX, StartY: startY, EndX: endX, EndY: endY, BackgroundImage: bgImage);

        var fontGroup = FontGroupIndex switch
        {
            1 => DibdProtocol.Model.FontGroup.GroupB,
            2 => DibdProtocol.Model.FontGroup.GroupA,
            3 => DibdProtocol.Model.FontGroup.GroupC,
            _ => default(DibdProtocol.Model.FontGroup),
        };

        string content = MessageText ?? string.Empty;
        string hexText = HexTextColor ?? "1";
        string hexBg = HexBgColor ?? "0";
        byte textColor = (byte)(TextColorIndex & 0x0F);
        byte bgColor = hexBg.Length > 0 ? (byte)((hexBg[0] - '0') & 0x0F) : (byte)0;

        var perChar = CharColorCodec.FromFgDigitString(content, hexText);
        var text = new TextRun(content, perChar, textColor, bgColor);

        return new DisplayMessageSpec(header, text, fontGroup);
    }

    /// <summary>Build ASCII payload (schema v2) from the current UI state.</summary>
    private string BuildAsciiPayload()
        => AttributeCodeBuilder.Build(ToDisplayMessageSpec());

    /// <summary>
    /// Attribute-only part of the ASCII encoding. OpenSetDefault wraps it in its own envelope.
    /// </summary>
    private string BuildAsciiAttributes()
        => AttributeCodeBuilder.BuildAttributes(ToDisplayMessageSpec());
    #endregion

    /// <summary>
    /// Overwrites the entry for _currentSlotKey with the current editor values. It must run before
    /// _currentSlotKey changes, or the edits are stored under the wrong slot.
    /// </summary>
    private void SaveCurrentSlot()
    {
        _slots[_currentSlotKey] = new SlotSettings(
            SelectedRepeat?.Key, DisplayMethodIndex, EncodingIndex, SelectedFontSize?.Key, FontGroupIndex,
            SelectedEntranceEffect?.Key, SelectedEntranceDirection?.Key,
            SelectedExitEffect?.Key, SelectedExitDirection?.Key,
            SelectedSpeed?.Key, SelectedHoldTime?.Key,
            SelectedStartX?.Key, SelectedEndX?.Key, SelectedStartY?.Key, SelectedEndY?.Key,
            SelectedBackgroundImage?.Key,
            TextColorIndex, TextBgColorIndex, HexTextColor, HexBgColor,
            MessageText);
    }

    /// <summary>
    /// Makes key the current slot and applies its stored values, or quick-template defaults when
    /// the key has never been saved. _initializing is held true so each assignment neither rebuilds
    /// the preview nor triggers another slot switch. One preview is built at the end.
    /// </summary>
    private void LoadSlot(string key)
    {
        _currentSlotKey = key;
        _initializing = true;
        if (_slots.TryGetValue(key, out var s))
        {
            // Keys not found in the current lists fall back to the list defaults. This matters for
            // speed, because the HEX and ASCII speed lists hold different values.
            SelectedRepeat = RepeatItems.FirstOrDefault(x => x.Key == s.RepeatKey) ?? RepeatItems[0];
            DisplayMethodIndex = s.DisplayMethodIndex;
            EncodingIndex = s.EncodingIndex;
            SelectedFontSize = FontSizeItems.FirstOrDefault(x => x.Key == s.FontSizeKey) ?? FontSizeItems[2];
            FontGroupIndex = s.FontGroupIndex;
            // The effect must be set before its direction. Setting the effect rebuilds the
            // direction list through OnSelectedEntranceEffectChanged, and the stored direction is
            // then looked up in the rebuilt list. A stored direction that is absent there yields
            // null.
            SelectedEntranceEffect = EntranceEffectItems.FirstOrDefault(x => x.Key == s.EntranceEffectKey) ?? EntranceEffectItems[0];
            // A null stored direction leaves the first direction chosen by the list rebuild.
            if (s.EntranceDirectionKey != null)
                SelectedEntranceDirection = EntranceDirectionItems.FirstOrDefault(x => x.Key == s.EntranceDirectionKey);
            SelectedExitEffect = ExitEffectItems.FirstOrDefault(x => x.Key == s.ExitEffectKey) ?? ExitEffectItems[0];
            if (s.ExitDirectionKey != null)
                SelectedExitDirection = ExitDirectionItems.FirstOrDefault(x => x.Key == s.ExitDirectionKey);
            SelectedSpeed = SpeedItems.FirstOrDefault(x => x.Key == s.SpeedKey) ?? SpeedItems[0];
            SelectedHoldTime = HoldTimeItems.FirstOrDefault(x => x.Key == s.HoldTimeKey) ?? HoldTimeItems[2];
            SelectedStartX = StartXItems.FirstOrDefault(x => x.Key == s.StartXKey) ?? StartXItems[0];
            SelectedEndX = EndXItems.FirstOrDefault(x => x.Key == s.EndXKey) ?? EndXItems[0];
            SelectedStartY = StartYItems.FirstOrDefault(x => x.Key == s.StartYKey) ?? StartYItems[0];
            SelectedEndY = EndYItems.FirstOrDefault(x => x.Key == s.EndYKey) ?? EndYItems[0];
            SelectedBackgroundImage = BackgroundImageItems.FirstOrDefault(x => x.Key == s.BackgroundImageKey) ?? BackgroundImageItems[0];
            TextColorIndex = s.TextColorIndex;
            TextBgColorIndex = s.TextBgColorIndex;
            HexTextColor = s.HexTextColor;
            HexBgColor = s.HexBgColor;
            MessageText = s.MessageText;
        }
        else
        {
            // 퀵 템플릿: PAGE 제목은 Off(표시안함) 으로
            bool isPageMultiSection = IsPageMessage && !Section0;
            // On a page, sections 1 and 2 start with repeat "Off" and section 0 starts with "On".
            // Realtime slots always start with "On".
            SelectedRepeat = RepeatItems.FirstOrDefault(x => x.Key == (isPageMultiSection ? "Off" : "On"));
            DisplayMethodIndex = 0;
            EncodingIndex = 0;
            SelectedFontSize = FontSizeItems.FirstOrDefault(x => x.Key == "16");      // 16픽셀 (기본)
            FontGroupIndex = 0;
            SelectedEntranceEffect = EntranceEffectItems.FirstOrDefault(x => x.Key == "staticEffect");
            SelectedExitEffect = ExitEffectItems.FirstOrDefault(x => x.Key == "staticEffect");  // 퇴장 = 즉시
            SelectedSpeed = SpeedItems.FirstOrDefault(x => x.Key == "20") ?? (SpeedItems.Count > 0 ? SpeedItems[0] : null);
            SelectedHoldTime = HoldTimeItems.FirstOrDefault(x => x.Key == "4sec") ?? HoldTimeItems.FirstOrDefault(x => x.Key == "2sec");
            SelectedStartX = StartXItems.Count > 0 ? StartXItems[0] : null;
            SelectedEndX = EndXItems.Count > 0 ? EndXItems[0] : null;
            SelectedStartY = StartYItems.Count > 0 ? StartYItems[0] : null;
            SelectedEndY = EndYItems.Count > 0 ? EndYItems[0] : null;
            SelectedBackgroundImage = BackgroundImageItems.FirstOrDefault(x => x.Key == "notUsed");
            TextColorIndex = 1;
            TextBgColorIndex = 0;
            HexTextColor = "1234567";
            HexBgColor = "0";
            // Default text names the page and the one-based section. Page 3 with Section1 selected
            // gives the page-3, section-2 title.
            if (IsPageMessage)
            {
                int sectionNum = Section0 ? 1 : Section1 ? 2 : 3;
                MessageText = $"페이지{PageNumber}-{sectionNum}";
            }
            else
            {
                MessageText = "12ab가나다";
            }
        }
        // Cleared before UpdatePreview, because UpdatePreview returns immediately while the flag
        // is set. The fresh slot is only added to _slots at the next save.
        _initializing = false;
        UpdatePreview();
    }

    /// <summary>
    /// The order is required: save under the old key, compute the new key from the already-changed
    /// flags or page, then load.
    /// </summary>
    private void SwitchSlot()
    {
        SaveCurrentSlot();
        string newKey = GetSlotKey();
        LoadSlot(newKey);
    }

    private string GetSlotKey()
    {
        // Realtime is "0" plus the section, and a page is its number plus the section. Page 10,
        // section 2 gives "102".
        string type = IsRealtimeMessage ? "0" : PageNumber.ToString();
        string sect = Section0 ? "0" : Section1 ? "1" : "2";
        return type + sect;
    }

    #region 프리뷰 & 명령
    /// <summary>
    /// Rebuilds the preview text after most edits. The ASCII envelope uses message type "1" for
    /// every page number. HEX shows the payload size and its hex dump, and any exception while
    /// building is replaced by a failure message.
    /// </summary>
    private void UpdatePreview()
    {
        if (_initializing) return;
        if (IsAsciiProtocol)
        {
            string msgType = IsRealtimeMessage ? "0" : "1";
            ProtocolPreview = $"![00{msgType}{BuildAsciiPayload()}!]";
        }
        else
        {
            try
            {
                var payload = BuildHexPayload();
                ProtocolPreview = $"CMD=0x94 ({payload.Length}B)\n{EncodingConverter.BytesToHex(payload)}";
            }
            catch { ProtocolPreview = "(HEX 프리뷰 생성 실패)"; }
        }
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        // IsHexProtocol alone selects the path. A false value always sends ASCII.
        if (IsHexProtocol)
            await SendHexAsync();
        else
            await SendAsciiAsync();
    }

    /// <summary>Build HEX display-command payload from the current UI state. Single source of truth for SendHexAsync, WYSIWYG preview, attribute preview.</summary>
    private byte[] BuildHexPayload()
        => MessagePayloadBuilder.Build(ToDisplayMessageSpec());

    /// <summary>
    /// IsSending is set for the duration of the send. The payload is built before sending, so
    /// HexMessageSent fires from finally whenever the build succeeded, even if the send threw; the
    /// exception still propagates afterwards.
    /// </summary>
    private async Task SendHexAsync()
    {
        IsSending = true;
        byte[]? sentPayload = null;
        try
        {
            sentPayload = BuildHexPayload();
            await _messageService.SendHexAsync(HexCommand.DisplayMessage, sentPayload);
        }
        finally { IsSending = false; if (sentPayload != null) HexMessageSent?.Invoke(sentPayload); }
    }

    /// <summary>
    /// The packet string is assembled before the send, so AsciiMessageSent reports it from finally
    /// even if SendAsciiAsync throws. The service receives the type and payload separately rather
    /// than the assembled packet.
    /// </summary>
    private async Task SendAsciiAsync()
    {
        IsSending = true;
        string? sentPacket = null;
        try
        {
            string payload = BuildAsciiPayload();
            string msgType = IsRealtimeMessage ? "0" : "1";
            // v2 envelope: ![ <TT> <aa-bb> <payload> !]
            var enc = (Services.AsciiEncoding)EncodingIndex;
            sentPacket = $"![00{msgType}{payload}!]";
            await _messageService.SendAsciiAsync(msgType, payload, enc);
        }
        finally { IsSending = false; if (sentPacket != null) AsciiMessageSent?.Invoke(sentPacket, "ASCII전송"); }
    }

    [RelayCommand]
    private void Preview() => UpdatePreview();

    /// <summary>
    /// Restores the quick-template defaults for the current slot, the same as LoadSlot uses for an
    /// unknown key. It then drops the slot's stored entry; the next SaveCurrentSlot stores the
    /// reset values again. _initializing is not set here, so each assignment rebuilds the preview.
    /// </summary>
    [RelayCommand]
    private void Reset()
    {
        bool isPageMultiSection = IsPageMessage && !Section0;
        SelectedRepeat = RepeatItems.FirstOrDefault(x => x.Key == (isPageMultiSection ? "Off" : "On"));
        DisplayMethodIndex = 0;
        EncodingIndex = 0;
        SelectedFontSize = FontSizeItems.FirstOrDefault(x => x.Key == "16");
        FontGroupIndex = 0;
        SelectedEntranceEffect = EntranceEffectItems.FirstOrDefault(x => x.Key == "staticEffect");
        SelectedExitEffect = ExitEffectItems.FirstOrDefault(x => x.Key == "staticEffect");
        SelectedSpeed = SpeedItems.FirstOrDefault(x => x.Key == "20") ?? (SpeedItems.Count > 0 ? SpeedItems[0] : null);
        SelectedHoldTime = HoldTimeItems.FirstOrDefault(x => x.Key == "4sec") ?? HoldTimeItems.FirstOrDefault(x => x.Key == "2sec");
        SelectedStartX = StartXItems.Count > 0 ? StartXItems[0] : null;
        SelectedEndX = EndXItems.Count > 0 ? EndXItems[0] : null;
        SelectedStartY = StartYItems.Count > 0 ? StartYItems[0] : null;
        SelectedEndY = EndYItems.Count > 0 ? EndYItems[0] : null;
        SelectedBackgroundImage = BackgroundImageItems.FirstOrDefault(x => x.Key == "notUsed");
        TextColorIndex = 1;
        TextBgColorIndex = 0;
        HexTextColor = "1234567";
        HexBgColor = "0";
        if (IsPageMessage)
        {
            int sectionNum = Section0 ? 1 : Section1 ? 2 : 3;
            MessageText = $"페이지{PageNumber}-{sectionNum}";
        }
        else
        {
            MessageText = "12ab가나다";
        }
        // After removal, switching away saves the reset state under this key, because
        // SaveCurrentSlot always writes an entry.
        _slots.Remove(_currentSlotKey);
        UpdatePreview();
    }

    [RelayCommand]
    private void OpenMultiMessage()
    {
        // Modal dialog that shares the screen's services. Text sent from it is forwarded through
        // AsciiMessageSent with its own source label.
        var dialog = new Views.MultiMessageWindow(_messageService, _settingService, _logService,
            text => AsciiMessageSent?.Invoke(text, "다중입력"))
        {
            Owner = Application.Current.MainWindow,
        };
        dialog.ShowDialog();
    }

    [RelayCommand]
    private void CopyPreview()
    {
        if (!string.IsNullOrEmpty(ProtocolPreview))
            Clipboard.SetText(ProtocolPreview);
    }

    /// <summary>
    /// Copies the ASCII form of the current editor into the direct-send box, in the same envelope
    /// format as the preview.
    /// </summary>
    [RelayCommand]
    private void ConvertToAscii()
    {
        string msgType = IsRealtimeMessage ? "0" : "1";
        AsciiProtocolText = $"![00{msgType}{BuildAsciiPayload()}!]";
    }

    [RelayCommand]
    private void SendToPreview() => OpenOrPushPreview(PreviewSource.HexGrid);

    [RelayCommand]
    private void SendAsciiToPreview() => OpenOrPushPreview(PreviewSource.AsciiPacket);

    /// <summary>If preview is open, push frame from the forced source. Otherwise open preview with forced source.</summary>
    private void OpenOrPushPreview(PreviewSource forceSource)
    {
        // An open and visible preview receives a frame pushed from the requested source and is
        // brought to the front, without creating a new window.
        if (_previewWindow != null && _previewWindow.IsVisible && _previewVm != null)
        {
            _previewVm.PushFromSimulator(forceSource);
            _previewWindow.Activate();
            return;
        }

        // Preview rendering needs loaded fonts. If none are available, a toast shows the load
        // error and no window is opened.
        var provider = App.Services.GetRequiredService<FontGroupRenderersProvider>();
        if (provider.Current == null)
        {
            DialogService.Instance.ShowToast("폰트 로드 실패: " + (provider.LoadError ?? "알 수 없음"), ToastType.Error);
            return;
        }

        var settings = _settingService.Current;
        // LED size in pixels is the display size times 16, at least 1. A 6×2 display gives 96×32.
        int ledWidth = System.Math.Max(1, settings.DisplayColumnSize * 16);
        int ledHeight = System.Math.Max(1, settings.DisplayRowSize * 16);

        // 미리보기 배율 지속(persistence) 이 실제로 동작하도록 설정에서 초기 배율을 읽는다.
        // 배율 변경 시 VM 이 settings.previewScaleN 에 증분 저장(PropertyChanged) → 다음 실행 시 여기서 복원.
        // 비정상 값(설정 파일 수동 편집 등)은 기본 2 로 폴백.
        int initScale = (settings.PreviewScaleN is 2 or 4 or 8 or 16) ? settings.PreviewScaleN : 2;
        _previewVm = new PreviewViewModel(this, provider, ledWidth, ledHeight, initScale, forceSource,
            isDiabroTopBar: () => _settingService.Current.SectionEffectIndex == 0);
        // Each scale change in the preview is written back to the previewScaleN setting, so the
        // next window opens at that scale.
        _previewVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PreviewViewModel.ScaleN))
                _settingService.SetProperty("previewScaleN", _previewVm.ScaleN.ToString());
        };
        _previewWindow = new PreviewWindow(_previewVm)
        {
            PlacementDebugLog = m => _logService.Debug(m),
        };
        // Clearing the references on close makes the next request build a new window instead of
        // pushing into a closed one.
        _previewWindow.Closed += (_, _) => { _previewWindow = null; _previewVm = null; };
        _previewWindow.Show();
    }

    /// <summary>
    /// Always sends HEX regardless of the protocol selection, with the same build, send and event
    /// sequence as SendHexAsync.
    /// </summary>
    [RelayCommand]
    private async Task SendHexDirectAsync()
    {
        IsSending = true;
        byte[]? sentPayload = null;
        try
        {
            sentPayload = BuildHexPayload();
            await _messageService.SendHexAsync(HexCommand.DisplayMessage, sentPayload);
        }
        finally { IsSending = false; if (sentPayload != null) HexMessageSent?.Invoke(sentPayload); }
    }

    /// <summary>
    /// Sends whatever the user typed in the ASCII box. A full "![ … !]" envelope is split into type
    /// and body. Other text, or an envelope whose inner part is under three characters, is sent
    /// raw. AsciiMessageSent fires from finally whether or not the send succeeded.
    /// </summary>
    [RelayCommand]
    private async Task SendAsciiDirectAsync()
    {
        if (string.IsNullOrWhiteSpace(AsciiProtocolText)) return;
        IsSending = true;
        try
        {
            string packet = AsciiProtocolText.Trim();
            var enc = (Services.AsciiEncoding)EncodingIndex;
            _logService.Info($"ASCII 전송: {packet}");
            // v2 envelope: 속성부와 텍스트부를 나눠 텍스트만 선택한 인코딩으로 변환해 전송
            if (packet.StartsWith("![") && packet.EndsWith("!]"))
            {
                var inner = packet[2..^2];
                if (inner.Length >= 3)
                {
                    // The first two inner characters are skipped, the third is the message type,
                    // and everything after it is the body.
                    var type = inner.Substring(2, 1);
                    var rest = inner.Substring(3);
                    // With the default encoding the body is sent unchanged. Otherwise only the
                    // text after the attributes is re-encoded.
                    if (enc != default)
                    {
                        var lastSlash = rest.LastIndexOf("/T", StringComparison.Ordinal);
                        if (lastSlash >= 0 && lastSlash + 2 < rest.Length)
                        {
                            // The attributes end one character after the last "/T". For
                            // "![001AB/T1hi!]", rest is "AB/T1hi", "/T" is at index 2, attrTotal
                            // is 5, attr is "AB/T1" and the encoded payload is "hi".
                            var attrTotal = lastSlash + 2 + 1; // "/T" + 1 digit
                            var attr = rest.Substring(0, attrTotal);
                            var payload = rest[attrTotal..];
                            byte[] b = MessageService.Encode(payload, enc);
                            await _messageService.SendAsciiMixedAsync(type, attr, b, messageText: packet);
                            return;
                        }
                    }
                    // Also reached when no "/T" is found or nothing follows it, so the whole body
                    // goes through the normal ASCII send with the chosen encoding.
                    await _messageService.SendAsciiAsync(type, rest, enc);
                    return;
                }
            }
            await _messageService.SendAsciiRawAsync(packet, enc);
        }
        finally { IsSending = false; AsciiMessageSent?.Invoke(AsciiProtocolText.Trim(), "ASCII직접전송"); }
    }

    [RelayCommand]
    private void CopyAscii()
    {
        if (!string.IsNullOrEmpty(AsciiProtocolText))
            Clipboard.SetText(AsciiProtocolText);
    }

    [RelayCommand]
    private void OpenSetDefault()
    {
        // The attribute string is wrapped in a fixed "![0032 … !]" envelope and handed to the
        // default-attribute dialog.
        string attrCmd = BuildAsciiAttributes();
        var dialog = new Views.DefaultAttributeWindow($"![0032{attrCmd}!]", _messageService, _connectionService)
        {
            Owner = Application.Current.MainWindow,
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Saves the live editor into its slot, then writes every slot plus the current type, page,
    /// section and protocol as flat string properties in one SetProperties call. Slot keys are
    /// listed comma-separated under sim_slotKeys, and each field is stored as sim_{key}_{field},
    /// for example sim_21_message.
    /// </summary>
    public void SaveAllSlots()
    {
        SaveCurrentSlot();
        var props = new System.Collections.Generic.Dictionary<string, string>
        {
            ["sim_isRealtimeMessage"] = IsRealtimeMessage.ToString().ToLower(),
            ["sim_pageNumber"] = PageNumber.ToString(),
            ["sim_sectionIndex"] = (Section0 ? 0 : Section1 ? 1 : 2).ToString(),
            ["sim_isHexProtocol"] = IsHexProtocol.ToString().ToLower(),
        };
        var slotKeys = string.Join(",", _slots.Keys);
        props["sim_slotKeys"] = slotKeys;
        foreach (var (key, slot) in _slots)
        {
            var prefix = $"sim_{key}_";
            props[prefix + "repeat"] = slot.RepeatKey ?? "";
            props[prefix + "displayMethod"] = slot.DisplayMethodIndex.ToString();
            props[prefix + "encoding"] = slot.EncodingIndex.ToString();
            props[prefix + "fontSize"] = slot.FontSizeKey ?? "";
            props[prefix + "fontGroup"] = slot.FontGroupIndex.ToString();
            props[prefix + "entranceEffect"] = slot.EntranceEffectKey ?? "";
            props[prefix + "entranceDir"] = slot.EntranceDirectionKey ?? "";
            props[prefix + "exitEffect"] = slot.ExitEffectKey ?? "";
            props[prefix + "exitDir"] = slot.ExitDirectionKey ?? "";
            props[prefix + "speed"] = slot.SpeedKey ?? "";
            props[prefix + "holdTime"] = slot.HoldTimeKey ?? "";
            props[prefix + "startX"] = slot.StartXKey ?? "";
            props[prefix + "endX"] = slot.EndXKey ?? "";
            props[prefix + "startY"] = slot.StartYKey ?? "";
            props[prefix + "endY"] = slot.EndYKey ?? "";
            props[prefix + "bgImage"] = slot.BackgroundImageKey ?? "";
            props[prefix + "textColor"] = slot.TextColorIndex.ToString();
            props[prefix + "textBgColor"] = slot.TextBgColorIndex.ToString();
            props[prefix + "hexTextColor"] = slot.HexTextColor;
            props[prefix + "hexBgColor"] = slot.HexBgColor;
            props[prefix + "message"] = slot.MessageText;
        }
        _settingService.SetProperties(props);
    }

    /// <summary>
    /// Rebuilds _slots from the comma-separated key list, then restores the type, page, section and
    /// protocol flags and loads the current slot. With no saved key list it returns early and
    /// leaves the InitializeCollections defaults and the initial flags in place. It runs while
    /// _initializing is true, so the flag hooks don't switch slots.
    /// </summary>
    private void LoadAllSlots()
    {
        var slotKeysStr = _settingService.GetProperty("sim_slotKeys");
        if (string.IsNullOrEmpty(slotKeysStr)) return;
        foreach (var key in slotKeysStr.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var prefix = $"sim_{key}_";
            // Missing values use per-field defaults: display method 1, text colour 1, hexTextColor
            // "1", an empty or missing hexBgColor "0", and an empty message. Empty key strings
            // become null, so LoadSlot falls back to list defaults.
            var slot = new SlotSettings(
                NullIfEmpty(_settingService.GetProperty(prefix + "repeat")),
                ParseInt(_settingService.GetProperty(prefix + "displayMethod"), 1),
                ParseInt(_settingService.GetProperty(prefix + "encoding"), 0),
                NullIfEmpty(_settingService.GetProperty(prefix + "fontSize")),
                ParseInt(_settingService.GetProperty(prefix + "fontGroup"), 0),
                NullIfEmpty(_settingService.GetProperty(prefix + "entranceEffect")),
                NullIfEmpty(_settingService.GetProperty(prefix + "entranceDir")),
                NullIfEmpty(_settingService.GetProperty(prefix + "exitEffect")),
                NullIfEmpty(_settingService.GetProperty(prefix + "exitDir")),
                NullIfEmpty(_settingService.GetProperty(prefix + "speed")),
                NullIfEmpty(_settingService.GetProperty(prefix + "holdTime")),
                NullIfEmpty(_settingService.GetProperty(prefix + "startX")),
                NullIfEmpty(_settingService.GetProperty(prefix + "endX")),
                NullIfEmpty(_settingService.GetProperty(prefix + "startY")),
                NullIfEmpty(_settingService.GetProperty(prefix + "endY")),
                NullIfEmpty(_settingService.GetProperty(prefix + "bgImage")),
                ParseInt(_settingService.GetProperty(prefix + "textColor"), 1),
                ParseInt(_settingService.GetProperty(prefix + "textBgColor"), 0),
                _settingService.GetProperty(prefix + "hexTextColor") ?? "1",
                _settingService.GetProperty(prefix + "hexBgColor") is { Length: > 0 } hbgVal ? hbgVal : "0",
                _settingService.GetProperty(prefix + "message") ?? "");
            _slots[key] = slot;
        }
        // Restore current section/protocol selections
        var app = _settingService.Current;
        // The page is restored only when it parses and lies in 1..10. Otherwise the current
        // PageNumber stays.
        if (int.TryParse(_settingService.GetProperty("sim_pageNumber"), out var pn) && pn >= 1 && pn <= 10)
            PageNumber = pn;
        // Both flags of each pair are set explicitly, because the change hooks only enforce
        // exclusivity for true values outside initialization.
        IsRealtimeMessage = app.SimIsRealtimeMessage;
        IsPageMessage = !app.SimIsRealtimeMessage;
        // Protocol hooks are not guarded by _initializing, so this rebuilds the speed list for the
        // restored protocol before LoadSlot looks up the slot's speed key.
        IsHexProtocol = app.SimIsHexProtocol;
        IsAsciiProtocol = !app.SimIsHexProtocol;
        int sectionIdx = app.SimSectionIndex;
        switch (sectionIdx)
        {
            case 1: Section0 = false; Section1 = true; Section2 = false; break;
            case 2: Section0 = false; Section1 = false; Section2 = true; break;
            // Any stored section index other than 1 or 2 selects section 0.
            default: Section0 = true; Section1 = false; Section2 = false; break;
        }
        var currentKey = GetSlotKey();
        // Loads the slot matching the restored flags. LoadSlot clears _initializing at its end.
        LoadSlot(currentKey);
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
    private static int ParseInt(string? s, int def) => int.TryParse(s, out var v) ? v : def;

    /// <summary>
    /// Selecting HEX clears ASCII, whose own hook then rebuilds the speed list too. The rebuild
    /// resets the speed selection to 20 in either protocol.
    /// </summary>
    partial void OnIsHexProtocolChanged(bool value)
    {
        if (value) IsAsciiProtocol = false;
        UpdateSpeedItems();  // 프로토콜별 속도 드롭다운 재구성 (quick send 대응)
        UpdatePreview();
    }

    partial void OnIsAsciiProtocolChanged(bool value)
    {
        if (value) IsHexProtocol = false;
        UpdateSpeedItems();  // 프로토콜별 속도 드롭다운 재구성 (quick send 대응)
        UpdatePreview();
    }

    partial void OnIsRealtimeMessageChanged(bool value)
    {
        // Only a flag becoming true switches slots. The clear of the other flag reaches its hook
        // with false and returns there.
        if (_initializing || !value) return;
        IsPageMessage = false;
        SwitchSlot();
    }
    partial void OnIsPageMessageChanged(bool value)
    {
        if (_initializing || !value) return;
        IsRealtimeMessage = false;
        SwitchSlot();
    }
    partial void OnPageNumberChanged(int value)
    {
        // Raised before the _initializing check so the zero-based index binding follows even
        // during restore.
        OnPropertyChanged(nameof(PageNumberIndex));
        if (_initializing) return;
        SwitchSlot();
    }
    partial void OnSection0Changed(bool value)
    {
        if (_initializing || !value) return;
        // The chained assignments set both other flags to false; their hooks see false and return
        // without switching.
        Section1 = Section2 = false;
        SwitchSlot();
    }
    partial void OnSection1Changed(bool value)
    {
        if (_initializing || !value) return;
        Section0 = Section2 = false;
        SwitchSlot();
    }
    partial void OnSection2Changed(bool value)
    {
        if (_initializing || !value) return;
        Section0 = Section1 = false;
        SwitchSlot();
    }
    partial void OnDisplayMethodIndexChanged(int value) => UpdatePreview();
    partial void OnEncodingIndexChanged(int value) => UpdatePreview();
    partial void OnFontGroupIndexChanged(int value) => UpdatePreview();
    partial void OnTextColorIndexChanged(int value) => UpdatePreview();
    partial void OnTextBgColorIndexChanged(int value) => UpdatePreview();
    partial void OnMessageTextChanged(string value) => UpdatePreview();
    /// <summary>
    /// Display size changes come from the settings event and rebuild the coordinate lists, which
    /// resets all four coordinate selections to 0.
    /// </summary>
    partial void OnDisplayRowsChanged(int value) => UpdateCoordinateItems();
    partial void OnDisplayColumnsChanged(int value) => UpdateCoordinateItems();

    partial void OnSelectedRepeatChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedEntranceEffectChanged(ComboItem? value)
    {
        // A new effect replaces the direction list and selects its first direction, which triggers
        // another preview rebuild through the direction hook.
        if (value != null) UpdateDirections(value, EntranceDirectionItems, v => SelectedEntranceDirection = v);
        UpdatePreview();
    }
    partial void OnSelectedEntranceDirectionChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedExitEffectChanged(ComboItem? value)
    {
        // Choosing noEffect empties the exit directions and keeps the previous selection property.
        // MakeEffectByte ignores the direction for noEffect and gives 0.
        if (value != null) UpdateDirections(value, ExitDirectionItems, v => SelectedExitDirection = v);
        UpdatePreview();
    }
    partial void OnSelectedExitDirectionChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedSpeedChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedHoldTimeChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedStartXChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedEndXChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedStartYChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedEndYChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedBackgroundImageChanged(ComboItem? value) => UpdatePreview();
    partial void OnSelectedFontSizeChanged(ComboItem? value) => UpdatePreview();
    #endregion
}
