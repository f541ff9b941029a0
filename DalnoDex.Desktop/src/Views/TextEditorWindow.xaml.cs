/*
 * Implements a WPF dialog that edits up to two LED blocks of text or image, previews them as a
 * magnified LED grid and saves them as legacy DAT or ANI files plus a JSON sidecar. Edits flow
 * from the RichTextBox, spinner and combo handlers into the _blocks array and the per-block effect
 * arrays. A debounced timer then re-renders the preview from that state. The _isLoading flag is
 * raised around programmatic UI updates so that change handlers neither write back nor mark the
 * document modified. LoadBlock must be used to switch the active block, because it first saves the
 * shared toolbar state into the previous block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.Services;
using DibdProtocol.Image;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace DalnoDex.Desktop.Views;

public partial class TextEditorWindow : Window
{
    /// <summary>
    /// Two slots exist for the whole life of the window: slot 0 is the main block and slot 1 the
    /// split block. Every per-block array below is sized by this constant, and slot 1 holds a valid
    /// block even while no split is shown.
    /// </summary>
    private const int MaxBlocks = 2;

    // LED 렌더링 크기
    private readonly int LedWidth;
    /// <summary>
    /// Single-panel LED size, fixed at construction (96 x 32 when the caller passes zero or less);
    /// screen expansion never changes it, only CanvasWidth and CanvasHeight grow.
    /// </summary>
    private readonly int LedHeight;
    /// <summary>
    /// Logical canvas in LEDs is the panel size times the expansion multiplier, e.g. a 96-wide
    /// panel with a horizontal multiplier of 3 gives 288 columns; rendering, block layout and
    /// saving all work in these units.
    /// </summary>
    private int CanvasWidth => LedWidth * _hMultiplier;
    private int CanvasHeight => LedHeight * _vMultiplier;

    // LED 픽셀 사이즈
    private const int PixelSize = 3;
    /// <summary>
    /// Each LED occupies PixelSize + Gap = 4 preview units, and a row of N LEDs needs N * 4 + Gap
    /// units, e.g. 96 LEDs → 385; hit testing and the selection overlay divide or multiply by the
    /// same 4.
    /// </summary>
    private const int Gap = 1;

    /// <summary>
    /// Working copies of the blocks: the constructor fills them with clones of the caller's blocks,
    /// and results are handed back only as fresh clones in OnApplyToSchedule.
    /// </summary>
    private readonly EditorTextBlock[] _blocks = new EditorTextBlock[MaxBlocks];
    /// <summary>
    /// Index of the block whose state the toolbar shows; -1 means none, which makes LoadBlock skip
    /// SaveCurrentBlock. Loaders set it to -1 before overwriting _blocks so that stale toolbar
    /// values are not saved over the loaded data.
    /// </summary>
    private int _activeBlockIndex = -1;
    /// <summary>
    /// Split layout kind, where 0 means no split; RecalcBlockLayout handles 0, 1, 2, 4 and 5, while
    /// BuildDatHeader and the sidecar store the value as it is.
    /// </summary>
    private int _bFormKind;
    /// <summary>
    /// Split size in units of 16 LEDs: RecalcBlockLayout multiplies it by 16 and by the expansion
    /// multiplier, so 3 means 48 LEDs on a single panel.
    /// </summary>
    private int _bFormSize = 3;
    /// <summary>
    /// Raised while code sets controls; each change handler that checks it returns early, so
    /// programmatic updates neither write back into _blocks nor set _modified.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Whether the second block is shown and laid out; ActiveBlockCount derives from it, so it
    /// decides how many blocks are rendered, hit-tested and written to the sidecar.
    /// </summary>
    private bool _splitActive;
    private string _currentDatPath = "";
    /// <summary>
    /// Unsaved-changes flag that drives the ' *' in the title, the close prompt and ConfirmDiscard;
    /// successful saves and loads clear it.
    /// </summary>
    private bool _modified;
    private readonly SettingService? _settingService;
    private readonly string? _boardColorToken;
    /// <summary>
    /// 0 selects 256-colour output and 1 selects 16-bit output; the value is clamped to that range
    /// wherever it is set and is persisted through the settings service when the user changes it.
    /// </summary>
    private int _colorDepthIndex;

    /// <summary>
    /// Once SetMultiplier has run, at most one of the two multipliers exceeds 1, and the up/down
    /// handlers keep each one within 1..9.
    /// </summary>
    private int _hMultiplier = 1;  // 가로 화면확장 1~9배
    private int _vMultiplier = 1;  // 세로 화면확장 1~9배

    // 색상 팔레트
    private Border[] _colorBorders = new Border[EditorData.Colors.Length];
    /// <summary>
    /// Palette index used for new text and highlighted in the palette; SaveCurrentBlock writes it
    /// into the active block's ColorIndex.
    /// </summary>
    private int _selectedColorIndex = 1; // Red

    // 보드 폰트 (.FNT) 미리보기
    private FntRenderer? _fntRenderer;
    /// <summary>
    /// When this is on and a font renderer is loaded, rendering and measuring use the bitmap .FNT
    /// font instead of WPF text.
    /// </summary>
    private bool _boardFontMode;

    // GIF 재생
    private byte[][]? _gifFrames;        // 프레임별 Rgb332 픽셀 데이터
    /// <summary>
    /// Frame count after delay-based repetition, so it can exceed the number of frames in the
    /// source GIF.
    /// </summary>
    private int _gifFrameCount;
    /// <summary>
    /// Canvas size captured when the frames were built; frames replay at this size even if a
    /// multiplier changes later.
    /// </summary>
    private int _gifWidth;               // 프레임 생성 시 캔버스 크기
    private int _gifHeight;

    // 출력 파라미터
    public int ResultHMultiplier { get; private set; } = 1;
    public int ResultVMultiplier { get; private set; } = 1;
    private int _gifCurrentFrame;
    /// <summary>
    /// Playback rate; LoadGifFrames sets it to 24 so that one timer tick roughly matches the 41 ms
    /// step used to repeat frames.
    /// </summary>
    private int _gifFps = 10;
    private System.Windows.Threading.DispatcherTimer? _gifTimer;
    /// <summary>
    /// Debounce timer for the preview: SchedulePreviewUpdate restarts it, and its Tick stops it
    /// before rendering once.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _previewTimer;
    /// <summary>
    /// Board-font glyph height in LEDs, taken from the size combo in LoadBoardFont and passed to
    /// the FNT renderer for both drawing and measuring.
    /// </summary>
    private int _boardFontTargetHeight;

    // 미리보기 드래그 상태
    private bool _isDragging;
    /// <summary>
    /// Drag state holds the mouse-down position in canvas units and the block's X/Y at that moment;
    /// moves are applied as offsets from these values, not step by step.
    /// </summary>
    private System.Windows.Point _dragStart;
    private int _dragStartX;
    private int _dragStartY;

    // 블록별 입장/퇴장 효과 설정 (2블록: Main, Sub)
    private int[] _blockEffect = { 0, -1 };     // 입장 효과 인덱스
    /// <summary>
    /// Per-block effect settings, with index 0 for the main block and 1 for the split block. An
    /// entry effect of -1 is shown as the first effect, and an exit effect of -1 means none.
    /// </summary>
    private int[] _blockEffectDir = { 0, 0 };    // 입장 방향
    private int[] _blockExitEffect = { -1, -1 }; // 퇴장 효과 (-1=사용안함)
    private int[] _blockExitDir = { 0, 0 };      // 퇴장 방향
    /// <summary>
    /// Speed and hold-time entries are indexes into EditorData.SpeedOptions and HoldTimeOptions;
    /// the split block's -1 makes its combo show the main block's index until the user picks one.
    /// </summary>
    private int[] _blockSpeed = { 6, -1 };       // 효과속도 인덱스
    private int[] _blockHoldTime = { 2, -1 };    // 유지시간 인덱스

    // 결과 반환
    public int ResultMainExitEffect { get; private set; } = -1;
    /// <summary>
    /// Result properties stay at their defaults until OnApplyToSchedule fills them all, just before
    /// it closes the dialog with DialogResult true.
    /// </summary>
    public int ResultSpeed { get; private set; } = 6;
    public int ResultHoldTime { get; private set; } = 2;
    public int ResultSplitEnterEffect { get; private set; } = -1;
    public int ResultSplitExitEffect { get; private set; } = -1;
    public int ResultSplitSpeed { get; private set; } = -1;
    public int ResultSplitHoldTime { get; private set; } = -1;
    public EditorTextBlock[]? ResultBlocks { get; private set; }
    public int ResultBFormKind { get; private set; }
    public int ResultBFormSize { get; private set; }
    public string? ResultDatPath { get; private set; }
    public int ResultMainEnterEffect { get; private set; }
    public int ResultMainEnterDirection { get; private set; }
    public int ResultMainExitDirection { get; private set; }
    public int ResultSplitEnterDirection { get; private set; }
    public int ResultSplitExitDirection { get; private set; }
    /// <summary>
    /// Set to true only by OnApplyToSchedule, so the caller can tell that effect results were
    /// filled in rather than left at their defaults.
    /// </summary>
    public bool HasEffectData { get; private set; }
    /// <summary>외부에서 프로그램 설정 후 열 때 자동으로 로드할 DAT 경로</summary>
    public string? AutoLoadDatPath { get; set; }

    // 하위 호환용 프로퍼티
    public string ResultText => ResultBlocks is { Length: > 0 } ? ResultBlocks[0].Text : "";
    /// <summary>
    /// Single-block accessors read block 0 of the results and fall back to font 2 and colour 1 when
    /// no result exists.
    /// </summary>
    public int ResultFontIndex => ResultBlocks is { Length: > 0 } ? ResultBlocks[0].FontIndex : 2;
    public int ResultColorIndex => ResultBlocks is { Length: > 0 } ? ResultBlocks[0].ColorIndex : 1;

    // 블록 리스트 접근용 UI 컨트롤 참조
    private RichTextBox?[] _blockRichTextBoxes = new RichTextBox?[MaxBlocks];
    /// <summary>
    /// References to the per-block editors, replaced each time BuildBlockPanel runs;
    /// UpdateBlockListPreview, LoadBlock and SaveCurrentBlock reach the blocks' UI through them.
    /// </summary>
    private TextBox?[] _blockXBoxes = new TextBox?[MaxBlocks];
    private TextBox?[] _blockYBoxes = new TextBox?[MaxBlocks];
    private TextBox?[] _blockWBoxes = new TextBox?[MaxBlocks];
    private TextBox?[] _blockHBoxes = new TextBox?[MaxBlocks];

    /// <summary>
    /// 메인 생성자 (블록 란 지원)
    /// </summary>
    public TextEditorWindow(EditorTextBlock[] blocks, int bFormKind, int bFormSize, int ledWidth, int ledHeight, SettingService? settingService = null, string? boardColorToken = null)
    {
        // Non-positive sizes fall back to a 96 x 32 panel.
        LedWidth = ledWidth > 0 ? ledWidth : 96;
        LedHeight = ledHeight > 0 ? ledHeight : 32;
        // Raised before InitializeComponent so that change handlers wired in the XAML, which can
        // fire while controls receive their initial values, return early; InitUI lowers it.
        _isLoading = true;
        _settingService = settingService;
        _boardColorToken = boardColorToken;

        // 미리보기 타이머 (100ms 디바운스)
        _previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // The timer stops itself first so that each burst of edits produces exactly one render.
        _previewTimer.Tick += (_, _) =>
        {
            _previewTimer.Stop();
            RenderPreview();
        };

        InitializeComponent();
        Owner = Application.Current.MainWindow;

        // Sized here for the single panel; UpdateCanvasSize resizes the canvas later when a
        // multiplier changes.
        PreviewCanvas.Width = LedWidth * (PixelSize + Gap) + Gap;
        PreviewCanvas.Height = LedHeight * (PixelSize + Gap) + Gap;

        // Missing blocks become new ones, so both slots are filled no matter how many blocks the
        // caller passes.
        _blocks[0] = blocks.Length > 0 ? blocks[0].Clone() : new EditorTextBlock();
        _blocks[1] = blocks.Length > 1 ? blocks[1].Clone() : new EditorTextBlock();
        // 블록 크기 초기화 — LED 크기 사용
        for (int i = 0; i < MaxBlocks; i++)
        {
            // Zero or negative sizes are replaced by the panel size, so a new block becomes, for
            // example, 96 x 32.
            if (_blocks[i].Width <= 0)  _blocks[i].Width = LedWidth;
            if (_blocks[i].Height <= 0) _blocks[i].Height = LedHeight;
        }
        _bFormKind = bFormKind;
        _bFormSize = bFormSize;
        // A positive split kind starts with the split block visible.
        _splitActive = bFormKind > 0;
        InitUI();
    }

    /// <summary>
    /// 하위 호환 생성자 (단일 블록)
    /// </summary>
    public TextEditorWindow(EditorTextBlock[] blocks, int bFormKind, int ledWidth = 96, int ledHeight = 32)
        : this(blocks, bFormKind, 3, ledWidth, ledHeight) { }

    /// <summary>
    /// 하위 호환 생성자 (단일 블록, 문자열 파라미터)
    /// </summary>
    public TextEditorWindow(string text, int fontIndex, int colorIndex, int effectIndex)
        : this(new[] { new EditorTextBlock { Text = text, FontIndex = fontIndex, ColorIndex = colorIndex } }, 0, 96, 32)
    { }

    /// <summary>
    /// 파라미터 없는 생성자 (XAML 에디터용)
    /// </summary>
    public TextEditorWindow() : this(new[] { new EditorTextBlock() }, 0) { }

    /// <summary>
    /// Builds the fixed UI, lays out the blocks and shows block 0; it runs once from the main
    /// constructor while _isLoading is still true.
    /// </summary>
    private void InitUI()
    {
        // 미리보기 캔버스 LED 크기에 맞춰 조정 (PreviewCanvas는 XAML에 정의됨)
        int canvasW = CanvasWidth * (PixelSize + Gap) + Gap;
        int canvasH = CanvasHeight * (PixelSize + Gap) + Gap;

        // 창 크기 재조정 (미리보기 캔버스 크기에 맞춰서)
        const int toolbarAreaH = 420; // 툴바+팔레트+블록편집+2줄헤더+좌표+닫기 포함
        // The window grows with the preview: for 96 x 32 the canvas is 385 x 129 units, giving
        // max(700, 475) = 700 wide and max(550, 420 + 129 + 120) = 669 high.
        Width = Math.Max(700, canvasW + 90);
        Height = Math.Max(550, toolbarAreaH + canvasH + 120);

        // Combos are filled while _isLoading is true, so setting their initial selections does not
        // run the save or preview logic in their handlers.
        InitFontFamilyCombo();
        InitBoardFontSizes();
        InitColorPalettes();
        InitColorDepthCombo();
        ShowSplitUI(_splitActive);
        RecalcBlockLayout();
        // _isLoading must be lowered before LoadBlock, which raises and lowers it itself and then
        // renders the preview.
        _isLoading = false;
        LoadBlock(0);
        UpdateTitle();

        // 파라미터로 설정된 DAT 자동 로드
        Loaded += (_, _) =>
        {
            // Deferred to Loaded because AutoLoadDatPath has a public setter and is assigned after
            // the constructor has already run.
            if (!string.IsNullOrEmpty(AutoLoadDatPath) && File.Exists(AutoLoadDatPath))
                AutoLoadDat(AutoLoadDatPath);
        };
    }

    /// <summary>
    /// 파라미터로 설정된 DAT 파일 자동 로드 (보안문구 에디터 등에서 사용)
    /// </summary>
    private void AutoLoadDat(string path)
    {
        // Reset first so that LoadBlock(0) below does not copy the current toolbar state over
        // blocks that are about to be loaded.
        _activeBlockIndex = -1;

        // .blocks.json 사이드카 우선 시도
        if (LoadBlocksSidecar(path))
        {
            _currentDatPath = path;
            _modified = false;
            UpdateTitle();
            // Panels are rebuilt under _isLoading so that the new editors' handlers do not write
            // their initial values back or mark the document modified.
            _isLoading = true;
            RebuildBlockPanels();
            _isLoading = false;
            LoadBlock(0);
            return;
        }

        // 단순 배경 이미지로 로드
        _blocks[0].BackgroundImagePath = path;
        // Without a sidecar the file is only shown as block 0's background image; its text, layout
        // and effects stay as they were.
        _currentDatPath = path;
        _modified = false;
        UpdateTitle();
        _isLoading = true;
        RebuildBlockPanels();
        _isLoading = false;
        LoadBlock(0);
    }

    // === 폰트 콤보박스 초기화 ===

    private void InitFontFamilyCombo()
    {
        // All installed families are sorted by name; each item's Tag holds the FontFamily, and its
        // Content holds the name that blocks store and LoadBlock matches against.
        var families = Fonts.SystemFontFamilies
            .OrderBy(f => f.Source)
            .ToList();

        foreach (var family in families)
        {
            cmbFontFamily.Items.Add(new ComboBoxItem
            {
                Content = family.Source,
                Tag = family
            });
        }

        // 기본: Malgun Gothic 또는 맑은 고딕 선택
        var defaultFont = families.FirstOrDefault(f => f.Source == "Malgun Gothic")
                       ?? families.FirstOrDefault(f => f.Source.Contains("맑은"))
                       ?? families.FirstOrDefault();
        // The preferred family is chosen by exact name, then by a partial-name match, then as the
        // first family; with no families installed, nothing is selected.
        if (defaultFont != null)
            cmbFontFamily.SelectedIndex = families.IndexOf(defaultFont);

        // 폰트 크기 기본값
        txtFontSize.Text = "12";
    }

    private void InitBoardFontSizes()
    {
        // DIBD 보드 폰트 높이 목록
        string[] sizes = { "12", "14", "16", "20", "24", "28", "32", "36", "40", "44", "48", "52", "56", "60", "64" };
        // Board-font heights in LEDs; LoadBoardFont parses the selected string, so every entry
        // must stay numeric.
        cmbBoardFontSize.ItemsSource = sizes;
        // Index 2 is the '16' entry.
        cmbBoardFontSize.SelectedIndex = 2; // 기본 16
    }

    // === 색상 팔레트 초기화 ===

    private void InitColorPalettes()
    {
        // Clears before adding, so calling it again replaces the swatches instead of duplicating
        // them; each swatch's Tag carries its palette index for OnColorClick.
        pnlColors.Children.Clear();
        for (int i = 0; i < EditorData.Colors.Length; i++)
        {
            var entry = EditorData.Colors[i];
            // The palette stores colours as hex strings, and the converter parses them into WPF
            // colours.
            var mc = (Color)ColorConverter.ConvertFromString(entry.HexRgb)!;

            var border = new Border
            {
                Width = 16, Height = 16,
                Margin = new Thickness(1),
                Background = new SolidColorBrush(mc),
                BorderThickness = new Thickness(2),
                BorderBrush = i == _selectedColorIndex ? new SolidColorBrush(Color.FromRgb(96, 165, 250)) : Brushes.Transparent,
                ToolTip = entry.Name,
                Cursor = Cursors.Hand,
                Tag = i
            };
            border.MouseLeftButtonDown += OnColorClick;
            // Kept in _colorBorders by palette index so that UpdatePaletteSelection can move the
            // highlight.
            _colorBorders[i] = border;
            pnlColors.Children.Add(border);
        }
    }

    private void InitColorDepthCombo()
    {
        this.cmbColorDepth.Items.Add("256색 (기본)");
        this.cmbColorDepth.Items.Add("16비트 (16C 보드 전용)");
        // A missing settings service gives 0, and an out-of-range stored value gives the nearer of
        // 0 and 1. The index is set while _isLoading is true, so OnColorDepthChanged does not
        // write it straight back.
        _colorDepthIndex = Math.Clamp(_settingService?.Current.ImageColorDepthIndex ?? 0, 0, 1);
        this.cmbColorDepth.SelectedIndex = _colorDepthIndex;
    }

    private void OnColorDepthChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored during setup and for senders that are not combo boxes.
        if (_isLoading || sender is not ComboBox cmb) return;
        _colorDepthIndex = Math.Clamp(cmb.SelectedIndex, 0, 1);
        // The settings record is copied with only the colour depth changed.
        _settingService?.Update(s => s with { ImageColorDepthIndex = _colorDepthIndex });
        WarnIfColorDepthMismatch();
    }

    private void WarnIfColorDepthMismatch()
    {
        // Warns only when 16-bit is chosen and DatFileService reports that the board's colour
        // token calls for a warning; saving is not blocked here.
        if (_colorDepthIndex == 1 && DatFileService.ShouldWarnBoardColorDepth(_boardColorToken))
        {
            DialogService.Instance.ShowToast(
                "이 보드는 256색 보드입니다. 16비트 이미지는 정상 표출되지 않을 수 있습니다.",
                ToastType.Warning);
        }
    }

    /// <summary>16비트 저장 불가 사유 (null이면 가능). 단위 테스트용 순수 로직.</summary>
    internal static string? GetColorDepthBlockReason(int colorDepthIndex, bool isGifMode, int bFormKind, int hMultiplier, int vMultiplier)
    {
        // Checks run in a fixed order and the first match wins, e.g. (1, false, 2, 1, 1) returns
        // the split message; any depth other than 1 is always allowed.
        if (colorDepthIndex != 1) return null;
        if (isGifMode) return "16비트는 애니메이션(ANI)에서 지원되지 않습니다. 색심도를 256색으로 변경해 주세요.";
        if (bFormKind != 0) return "분할 콘텐츠는 16비트 저장을 지원하지 않습니다. 색심도를 256색으로 변경해 주세요.";
        if (hMultiplier > 1 || vMultiplier > 1) return "화면확장 콘텐츠는 16비트 저장을 지원하지 않습니다. 색심도를 256색으로 변경해 주세요.";
        return null;
    }

    /// <summary>단일 프레임 DAT 구성 (16비트 기준). 단위·통합 테스트용 순수 헬퍼.</summary>
    internal static byte[] BuildSingleFrameDatBytes(byte[] rgb888, int width, int height, int colorDepthIndex)
    {
        // Depth 1 writes an RGB565 header, and any other depth writes the three-plane 256-colour
        // header.
        var planes = DatFileService.PackPixelsForColorDepth(rgb888, colorDepthIndex);
        var header = colorDepthIndex == 1
            ? LegacyDatHeader.Build(width, height, 16, 1, TextImageColorFormat.RGB565)
            : LegacyDatHeader.Build(width, height, 3, 1, TextImageColorFormat.Palette256x3Plane);
        // Result length is header plus planes, with the pixel data starting right after the header
        // bytes.
        var dat = new byte[header.Length + planes.Length];
        header.CopyTo(dat, 0);
        planes.CopyTo(dat, header.Length);
        return dat;
    }

    // === 블록 패널 UI 빌드 (2개 블록) ===

    private void RebuildBlockPanels()
    {
        // Both panels are rebuilt even while the split is hidden, so block 1's controls always
        // exist.
        BuildBlockPanel(pnlMainBlock, 0);
        BuildBlockPanel(pnlSplitBlock, 1);
    }

    /// <summary>
    /// Builds one block's editors from _blocks[idx], and each handler captures idx and writes to
    /// that slot. The panel is rebuilt from scratch each time, so the values shown are re-read from
    /// the block.
    /// </summary>
    private void BuildBlockPanel(StackPanel panel, int idx)
    {
        panel.Children.Clear();
        var blk = _blocks[idx];

        // --- RichTextBox (글자별 색상 지원) ---
        var rtb = new RichTextBox
        {
            AcceptsReturn = true,
            MinHeight = 60,
            MaxHeight = 100,
            FontWeight = FontWeights.Normal
        };
        // Palette lookups clamp the colour index to 0..15, so a stored out-of-range index still
        // picks a valid colour.
        var led = EditorData.Colors[Math.Clamp(blk.ColorIndex, 0, 15)];
        rtb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(led.HexRgb)!);

        // 초기 텍스트 로드
        SetRichTextContent(rtb, blk);

        // 텍스트 변경 이벤트
        rtb.TextChanged += (s, e) =>
        {
            // Typing updates only the block's text here; per-character colours are captured later
            // by SaveCurrentBlock.
            if (_isLoading) return;
            _blocks[idx].Text = GetPlainText(rtb);
            _modified = true; UpdateTitle();
            SchedulePreviewUpdate();
        };

        // 포커스 시 블록 로드
        rtb.GotFocus += (_, _) => { if (!_isLoading && _activeBlockIndex != idx) LoadBlock(idx); };

        // 선택 영역 변경 시 선택색 업데이트
        rtb.SelectionChanged += (_, _) =>
        {
            // Shows the selection's colour in the palette when the whole selection has one solid
            // brush; a mixed selection does not yield a SolidColorBrush, so the palette stays
            // unchanged.
            if (_isLoading) return;
            if (rtb.Selection.GetPropertyValue(TextElement.ForegroundProperty) is SolidColorBrush fg)
            {
                int colorIdx = ApproximateColorIndex(fg.Color.R, fg.Color.G, fg.Color.B);
                _selectedColorIndex = colorIdx;
                UpdatePaletteSelection();
            }
        };

        // Registered so that LoadBlock, SaveCurrentBlock and OnColorClick can reach this block's
        // editor.
        _blockRichTextBoxes[idx] = rtb;
        panel.Children.Add(rtb);

        // --- 이미지 (배경/GIF) 통합 ---
        var imgRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        imgRow.Children.Add(MakeLabel("이미지"));
        string imgDisplay = string.IsNullOrEmpty(blk.BackgroundImagePath)
            ? "(없음)" : Truncate(Path.GetFileName(blk.BackgroundImagePath), 12);
        // File names longer than 12 characters are shortened by Truncate to fit the fixed 90-unit
        // label.
        var lblImgFile = new TextBlock
        {
            Text = imgDisplay, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (System.Windows.Media.Brush)FindResource("Text.Secondary"),
            Margin = new Thickness(0, 0, 4, 0), Width = 90
        };
        imgRow.Children.Add(lblImgFile);
        var btnBrowseImg = new Button { Content = "찾기", Width = 50 };
        btnBrowseImg.Click += (_, _) => OnBrowseImage(idx);
        imgRow.Children.Add(btnBrowseImg);
        var btnClearImg = new Button { Content = "삭제", Width = 50, Margin = new Thickness(2, 0, 0, 0) };
        btnClearImg.Click += (_, _) =>
        {
            // Clearing also stops and drops any loaded GIF frames, then rebuilds the panels so the
            // label shows the empty state.
            _blocks[idx].BackgroundImagePath = "";
            ClearGif(); _modified = true; UpdateTitle(); RebuildBlockPanels(); LoadBlock(idx);
        };
        imgRow.Children.Add(btnClearImg);
        var btnBrowseGif = new Button { Content = "GIF 찾기", Margin = new Thickness(4, 0, 0, 0) };
        btnBrowseGif.Click += (_, _) => OnBrowseGif(idx);
        imgRow.Children.Add(btnBrowseGif);
        panel.Children.Add(imgRow);

        // GIF 상태 표시
        if (_gifFrames is { Length: > 0 })
        {
            // The GIF line appears in both panels because the frames are window-wide state, not
            // per-block.
            var gifInfo = new TextBlock
            {
                Text = $"GIF: {_gifFrameCount}프레임, {_gifFps}fps",
                Foreground = (System.Windows.Media.Brush)FindResource("Text.Secondary"),
                Margin = new Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(gifInfo);
        }

        // --- 좌표 / 크기 (X, Y, W, H 숫자 스피너) ---
        var posRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        posRow.Children.Add(MakeLabel("X:"));
        // Each spinner writes straight into the block and schedules a preview; only text that
        // parses as an integer reaches the callback.
        posRow.Children.Add(MakeSpinner(blk.X, v => { _blocks[idx].X = v; _modified = true; UpdateTitle(); SchedulePreviewUpdate(); }, out var tbX));
        _blockXBoxes[idx] = tbX;
        posRow.Children.Add(MakeLabel("Y:"));
        posRow.Children.Add(MakeSpinner(blk.Y, v => { _blocks[idx].Y = v; _modified = true; UpdateTitle(); SchedulePreviewUpdate(); }, out var tbY));
        _blockYBoxes[idx] = tbY;
        posRow.Children.Add(MakeLabel("W:"));
        posRow.Children.Add(MakeSpinner(blk.Width, v => { _blocks[idx].Width = v; _modified = true; UpdateTitle(); SchedulePreviewUpdate(); }, out var tbW));
        _blockWBoxes[idx] = tbW;
        posRow.Children.Add(MakeLabel("H:"));
        posRow.Children.Add(MakeSpinner(blk.Height, v => { _blocks[idx].Height = v; _modified = true; UpdateTitle(); SchedulePreviewUpdate(); }, out var tbH));
        _blockHBoxes[idx] = tbH;
        panel.Children.Add(posRow);

        // --- 입장효과 / 방향 ---
        var enterRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
        enterRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "입장효과", VerticalAlignment = VerticalAlignment.Center, Width = 56 });
        // Direction choices depend on the effect, so the direction combo is built from the stored
        // effect index.
        var cmbEffect = MakeEffectCombo(_blockEffect[idx], false);
        var cmbDir = MakeDirCombo(_blockEffect[idx], _blockEffectDir[idx]);
        cmbEffect.SelectionChanged += (_, _) =>
        {
            if (_isLoading) return;
            _blockEffect[idx] = cmbEffect.SelectedIndex;
            // When the effect changes, its direction list is replaced and the stored direction is
            // reset to 0, because the old index may not exist in the new list.
            UpdateDirComboItems(cmbDir, cmbEffect.SelectedIndex, 0);
            _blockEffectDir[idx] = 0;
            _modified = true; UpdateTitle();
        };
        cmbDir.SelectionChanged += (_, _) => { if (!_isLoading) { _blockEffectDir[idx] = cmbDir.SelectedIndex; _modified = true; UpdateTitle(); } };
        enterRow.Children.Add(cmbEffect);
        enterRow.Children.Add(cmbDir);
        panel.Children.Add(enterRow);

        // --- 퇴장효과 / 방향 ---
        var exitRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
        exitRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "퇴장효과", VerticalAlignment = VerticalAlignment.Center, Width = 56 });
        var cmbExit = MakeEffectCombo(_blockExitEffect[idx], true);
        // An exit effect of -1 (none) has no direction list, so the list of effect 0 is used for
        // display.
        var cmbExitDir = MakeDirCombo(Math.Max(0, _blockExitEffect[idx]), _blockExitDir[idx]);
        cmbExit.SelectionChanged += (_, _) =>
        {
            if (_isLoading) return;
            // The exit combo has a leading none entry, so item n maps to effect n - 1 and item 0
            // to -1; with none chosen, the direction list is left as it was.
            _blockExitEffect[idx] = cmbExit.SelectedIndex - 1;
            if(_blockExitEffect[idx] >= 0) UpdateDirComboItems(cmbExitDir, _blockExitEffect[idx], 0);
            _blockExitDir[idx] = 0;
            _modified = true; UpdateTitle();
        };
        cmbExitDir.SelectionChanged += (_, _) => { if (!_isLoading) { _blockExitDir[idx] = cmbExitDir.SelectedIndex; _modified = true; UpdateTitle(); } };
        exitRow.Children.Add(cmbExit);
        exitRow.Children.Add(cmbExitDir);
        panel.Children.Add(exitRow);

        // --- 효과속도 / 유지시간 ---
        var speedRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        speedRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "효과속도", VerticalAlignment = VerticalAlignment.Center, Width = 56 });
        var cmbSpd = new ComboBox { Width = 70, FontWeight = FontWeights.Normal, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var sp in EditorData.SpeedOptions) cmbSpd.Items.Add(sp.Label);
        // The split block falls back to the main block's speed while its own is -1; e.g. speeds
        // {6, -1} show index 6 in both combos, and the index is clamped to the option range.
        int spdIdx = idx == 0 ? _blockSpeed[0] : (_blockSpeed[1] >= 0 ? _blockSpeed[1] : _blockSpeed[0]);
        cmbSpd.SelectedIndex = Math.Clamp(spdIdx, 0, EditorData.SpeedOptions.Length - 1);
        cmbSpd.SelectionChanged += (_, _) =>
        {
            if (!_isLoading) { _blockSpeed[idx] = cmbSpd.SelectedIndex; _modified = true; UpdateTitle(); }
        };
        speedRow.Children.Add(cmbSpd);
        speedRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "유지시간", VerticalAlignment = VerticalAlignment.Center, Width = 52 });
        var cmbHold = new ComboBox { Width = 70, FontWeight = FontWeights.Normal };
        foreach (var ht in EditorData.HoldTimeOptions) cmbHold.Items.Add(ht.Label);
        int holdIdx = idx == 0 ? _blockHoldTime[0] : (_blockHoldTime[1] >= 0 ? _blockHoldTime[1] : _blockHoldTime[0]);
        cmbHold.SelectedIndex = Math.Clamp(holdIdx, 0, EditorData.HoldTimeOptions.Length - 1);
        cmbHold.SelectionChanged += (_, _) =>
        {
            if (!_isLoading) { _blockHoldTime[idx] = cmbHold.SelectedIndex; _modified = true; UpdateTitle(); }
        };
        speedRow.Children.Add(cmbHold);
        panel.Children.Add(speedRow);
    }

    private static ComboBox MakeEffectCombo(int selectedIndex, bool withNone)
    {
        var cmb = new ComboBox { Width = 85, FontWeight = FontWeights.Normal, Margin = new Thickness(0, 0, 4, 0) };
        if (withNone) cmb.Items.Add("사용안함");
        foreach (var ef in EditorData.EffectTypes) cmb.Items.Add(ef);
        // With the none entry every index shifts by one, e.g. -1 → item 0 and 2 → item 3;
        // out-of-range values are clamped to the first or last item.
        cmb.SelectedIndex = Math.Clamp(withNone ? selectedIndex + 1 : selectedIndex, 0, cmb.Items.Count - 1);
        return cmb;
    }

    private static ComboBox MakeDirCombo(int effectIndex, int dirIndex)
    {
        var cmb = new ComboBox { Width = 85, FontWeight = FontWeights.Normal, Margin = new Thickness(0, 0, 4, 0) };
        string[] dirs = EditorData.GetDirectionsForEffect(effectIndex);
        foreach (var d in dirs) cmb.Items.Add(d);
        // Direction indexes beyond the list are clamped, so a stale direction shows as the last
        // entry.
        cmb.SelectedIndex = Math.Clamp(dirIndex, 0, dirs.Length - 1);
        return cmb;
    }

    /// <summary>
    /// Refills an existing combo in place; used when the effect changes.
    /// </summary>
    private static void UpdateDirComboItems(ComboBox cmb, int effectIndex, int dirIndex)
    {
        cmb.Items.Clear();
        string[] dirs = EditorData.GetDirectionsForEffect(effectIndex);
        foreach (var d in dirs) cmb.Items.Add(d);
        cmb.SelectedIndex = Math.Clamp(dirIndex, 0, dirs.Length - 1);
    }

    private TextBlock MakeLabel(string text)
    {
        return new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
    }

    /// <summary>숫자 스피너 생성 (XAML ControlTemplate 참조). 상하 화살표 버튼으로 숫자 조정.</summary>
    private Border MakeSpinner(int value, Action<int> onChange, out TextBox textBox, int step = 1, int min = 0)
    {
        // Styles come from resources defined for the window, and FindResource throws if one cannot
        // be found.
        var tb = new TextBox { Text = value.ToString(), Style = (Style)FindResource("SpinnerTextBox"), FontWeight = FontWeights.Normal };
        textBox = tb;
        // Non-numeric text is ignored, so the block keeps its last valid value until the text
        // parses again.
        tb.TextChanged += (s, e) => { if (_isLoading) return; if (int.TryParse(tb.Text, out int v)) onChange(v); };

        var btnUp = new RepeatButton { Style = (Style)FindResource("SpinnerArrowUp") };
        // Arrows edit the text, which raises TextChanged and so reaches onChange; the up arrow has
        // no upper limit.
        btnUp.Click += (_, _) => { if (int.TryParse(tb.Text, out int v)) tb.Text = (v + step).ToString(); };
        var btnDown = new RepeatButton { Style = (Style)FindResource("SpinnerArrowDown") };
        // The down arrow stops at min, e.g. with min 0 and step 1 a value of 0 stays 0.
        btnDown.Click += (_, _) => { if (int.TryParse(tb.Text, out int v) && v - step >= min) tb.Text = (v - step).ToString(); };

        var arrows = new StackPanel { VerticalAlignment = VerticalAlignment.Stretch };
        Grid.SetColumn(arrows, 1);
        arrows.Children.Add(btnUp);
        arrows.Children.Add(btnDown);

        var grid = new Grid();
        // Fixed columns give 36 units to the number and 18 units to the stacked arrows.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.Children.Add(tb);
        grid.Children.Add(arrows);

        return new Border
        {
            Style = (Style)FindResource("SpinnerBorder"),
            Margin = new Thickness(0, 0, 8, 0),
            Child = grid
        };
    }

    // === 분할 추가/제거 ===

    private void OnAddSplit(object sender, RoutedEventArgs e)
    {
        // Adding a split defaults to kind 2 and half the panel width in 16-LED units, e.g. 96 / 16
        // / 2 = 3 units = 48 LEDs.
        _splitActive = true;
        _bFormKind = 2; // 기본: 오른쪽 분할
        _bFormSize = LedWidth / 16 / 2; // 반반
        ShowSplitUI(true);
        // Widens the window by 300 units to make room for the second block panel.
        Width = Math.Max(Width, ActualWidth + 300);
        RecalcBlockLayout();
        _modified = true; UpdateTitle();
    }

    private void OnRemoveSplit(object sender, RoutedEventArgs e)
    {
        _splitActive = false;
        _bFormKind = 0;
        ShowSplitUI(false);
        // Shrinks the window by the same 300 units, but not below MinWidth.
        Width = Math.Max(MinWidth, ActualWidth - 300);
        RecalcBlockLayout();
        _modified = true; UpdateTitle();
    }

    /// <summary>
    /// Only toggles visibility and column widths; block contents and the split kind are untouched.
    /// </summary>
    private void ShowSplitUI(bool show)
    {
        grpSplitBlock.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        colSplitGap.Width = show ? new GridLength(8) : new GridLength(0);
        colSplitBlock.Width = show ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        btnAddSplit.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        btnRemoveSplit.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    // === 블록 좌표 재계산 ===

    private void RecalcBlockLayout()
    {
        // Overwrites both blocks' rectangles from the split kind and canvas size, so any X/Y/W/H
        // entered by hand or loaded is replaced; callers that need stored coordinates must reapply
        // them afterwards.
        int W = CanvasWidth, H = CanvasHeight;
        // Without a split, both blocks cover the whole canvas.
        if (!_splitActive)
        {
            _blocks[0].X = 0; _blocks[0].Y = 0; _blocks[0].Width = W; _blocks[0].Height = H;
            _blocks[1].X = 0; _blocks[1].Y = 0; _blocks[1].Width = W; _blocks[1].Height = H;
        }
        else
        {
            switch (_bFormKind)
            {
                // Kinds 0 and 1 split the width in half, e.g. 96 → two 48-wide blocks at X 0 and
                // 48.
                case 0: case 1: // 좌우 2분할 (50:50)
                    _blocks[0].X = 0; _blocks[0].Width = W / 2; _blocks[0].Y = 0; _blocks[0].Height = H;
                    _blocks[1].X = W / 2; _blocks[1].Width = W / 2; _blocks[1].Y = 0; _blocks[1].Height = H;
                    break;
                case 2: // 우측 분할
                {
                    // Right split width is _bFormSize * 16 * horizontal multiplier, kept between
                    // 16 and W - 16 so both blocks stay at least 16 wide; e.g. 3 units on a
                    // 96-wide canvas → 48.
                    int splitW = Math.Clamp(_bFormSize * 16 * _hMultiplier, 16, W - 16);
                    _blocks[0].X = 0; _blocks[0].Width = W - splitW; _blocks[0].Y = 0; _blocks[0].Height = H;
                    _blocks[1].X = W - splitW; _blocks[1].Width = splitW; _blocks[1].Y = 0; _blocks[1].Height = H;
                    break;
                }
                // Top and bottom halves, e.g. H 32 → two 16-high blocks.
                case 4: // 상하 2분할 (50:50)
                    _blocks[0].X = 0; _blocks[0].Width = W; _blocks[0].Y = 0; _blocks[0].Height = H / 2;
                    _blocks[1].X = 0; _blocks[1].Width = W; _blocks[1].Y = H / 2; _blocks[1].Height = H / 2;
                    break;
                case 5: // 하단 분할
                {
                    // Bottom split is sized like the right split, e.g. 3 units on a 32-high canvas
                    // clamps 48 to 32 - 16 = 16. Any kind not listed leaves the rectangles
                    // unchanged.
                    int splitH = Math.Clamp(_bFormSize * 16 * _vMultiplier, 16, H - 16);
                    _blocks[0].X = 0; _blocks[0].Width = W; _blocks[0].Y = 0; _blocks[0].Height = H - splitH;
                    _blocks[1].X = 0; _blocks[1].Width = W; _blocks[1].Y = H - splitH; _blocks[1].Height = splitH;
                    break;
                }
            }
        }
        // UI 블록 목록 재생성 (분할 여부에 따라)
        _isLoading = true;
        // Panels are rebuilt so their spinners show the new rectangles, and _isLoading keeps the
        // spinners' TextChanged from writing back.
        RebuildBlockPanels();
        _isLoading = false;
        // Renders immediately rather than through the debounce timer.
        RenderPreview();
    }

    // === 블록 로드/저장 ===

    private void LoadBlock(int index)
    {
        // Switching blocks first saves the toolbar into the previous block; this order matters
        // because the toolbar controls are shared between blocks.
        if (_activeBlockIndex >= 0 && _activeBlockIndex < MaxBlocks)
            SaveCurrentBlock();

        _activeBlockIndex = index;
        pnlFontToolbar.IsEnabled = true;
        // Guards the shared toolbar and RichTextBox updates below so their handlers do not treat
        // the loaded values as edits.
        _isLoading = true;

        var blk = _blocks[index];

        // 폰트 패밀리 인덱스 찾기
        for (int i = 0; i < cmbFontFamily.Items.Count; i++)
        {
            // Matches by family name; if the stored family is not installed, the combo keeps its
            // previous selection.
            if (cmbFontFamily.Items[i] is ComboBoxItem item && item.Content?.ToString() == blk.FontFamily)
            {
                cmbFontFamily.SelectedIndex = i;
                break;
            }
        }
        txtFontSize.Text = blk.FontSize.ToString("F0");
        btnBold.IsChecked = blk.Bold;
        btnItalic.IsChecked = blk.Italic;
        btnUnderline.IsChecked = blk.Underline;

        // The block colour is clamped to the 16 palette entries before it becomes the selected
        // colour.
        _selectedColorIndex = Math.Clamp(blk.ColorIndex, 0, 15);
        UpdatePaletteSelection();

        // 텍스트 UI 업데이트
        var rtb = _blockRichTextBoxes[index];
        if (rtb != null)
            SetRichTextContent(rtb, blk);

        // Lowered before RenderPreview, which calls RenderToRgb332 and, through it,
        // SaveCurrentBlock.
        _isLoading = false;
        RenderPreview();
    }

    /// <summary>
    /// Copies the shared toolbar and the active RichTextBox into the active block, and does nothing
    /// when no block is active; position and size are not touched because the spinners write them
    /// directly.
    /// </summary>
    private void SaveCurrentBlock()
    {
        if (_activeBlockIndex < 0 || _activeBlockIndex >= MaxBlocks) return;
        var blk = _blocks[_activeBlockIndex];

        // An unselected font combo stores the default family name.
        blk.FontFamily = (cmbFontFamily.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Malgun Gothic";
        // An unparsable size leaves the old size in place; valid sizes are clamped to 4..200.
        if (double.TryParse(txtFontSize.Text, out double size))
            blk.FontSize = Math.Clamp(size, 4, 200);
        blk.Bold = btnBold.IsChecked == true;
        blk.Italic = btnItalic.IsChecked == true;
        blk.Underline = btnUnderline.IsChecked == true;
        blk.ColorIndex = _selectedColorIndex;

        // X, Y, W, H는 별도 에디터에서 변경
        // RichTextBox 내용 + 글자별 색상 추출
        var rtb = _blockRichTextBoxes[_activeBlockIndex];
        if (rtb != null)
        {
            // Plain text and per-character palette indexes are captured from the same document so
            // their positions line up before normalising; a null result from Compress clears
            // CharColors.
            var text = GetPlainText(rtb);
            var charColors = ExtractCharColors(rtb, _selectedColorIndex);
            
            // 정규화 및 압축
            var norm = CharColorCodec.Normalize(text, charColors, blk.ColorIndex);
            blk.CharColors = CharColorCodec.Compress(norm, blk.ColorIndex)?.Colors;

        }
    }

    /// <summary>RichTextBox에서 일반 텍스트 추출</summary>
    private static string GetPlainText(RichTextBox rtb)
    {
        // A TextRange over the whole document joins paragraphs with \r\n and ends with an extra
        // \r\n, which is dropped here; e.g. lines 'A' and 'B' give 'A\r\nB'.
        var text = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text;
        // WPF RichTextBox는 끝에 항상 \r\n 추가, 제거
        if (text.EndsWith("\r\n")) text = text[..^2];
        return text;
    }

    /// <summary>
    /// RichTextBox에서 글자별 색상 배열 추출.
    /// 문단 구분자(\r\n) 두 글자 자리는 기본 색상으로 채움.
    /// </summary>
    private int[] ExtractCharColors(RichTextBox rtb, int fallbackColor)
    {
        // Builds one palette index per character of the plain text, pre-filled with fallbackColor
        // so that anything not covered by a Run keeps it.
        string plainText = GetPlainText(rtb);
        var colors = new int[plainText.Length];
        Array.Fill(colors, fallbackColor);
        
        int charPos = 0;
        // Only top-level paragraphs and their direct Run inlines are read; other inline types
        // contribute no positions.
        var paragraphs = rtb.Document.Blocks.OfType<Paragraph>().ToList();
        
        for (int pi = 0; pi < paragraphs.Count; pi++)
        {
            foreach (var inline in paragraphs[pi].Inlines)
            {
                if (inline is Run run)
                {
                    int colorIdx = fallbackColor;
                    if (run.Foreground is SolidColorBrush brush)
                    {
                        colorIdx = ApproximateColorIndex(brush.Color.R, brush.Color.G, brush.Color.B);
                    }
                    // Stops at the array end, so a longer document never writes past the text
                    // length.
                    for (int ci = 0; ci < run.Text.Length && charPos < colors.Length; ci++, charPos++)
                    {
                        colors[charPos] = colorIdx;
                    }
                }
            }
            // 문단 구분자(\r\n) 자리는 기본 색상으로 채움
            if (pi < paragraphs.Count - 1)
            {
                // Two positions per paragraph break match the \r\n from GetPlainText; e.g.
                // paragraphs 'AB' and 'C' give colours for A, B, fallback, fallback, C.
                if (charPos < colors.Length) colors[charPos++] = fallbackColor; // 줄바꿈(\r) 자리
                if (charPos < colors.Length) colors[charPos++] = fallbackColor; // 줄바꿈(\n) 자리
            }
        }
        return colors;
    }

    /// <summary>RichTextBox 초기화: 줄 단위 LED 색상 매핑</summary>
    private void SetRichTextContent(RichTextBox rtb, EditorTextBlock block)
    {
        // Rebuilds the document from the block. Callers either raise _isLoading or attach
        // TextChanged afterwards, so the rebuild is not taken as an edit.
        rtb.Document.Blocks.Clear();
        string text = block.Text ?? "";
        
        // An empty text gets a single empty paragraph.
        if (string.IsNullOrEmpty(text)) 
        { 
            rtb.Document.Blocks.Add(new Paragraph()); 
            return; 
        }

        // Lines are split on \n and any trailing \r is removed, so \n and \r\n texts produce the
        // same paragraphs.
        string[] lines = text.Split(new[] { '\n' });
        int charPos = 0;

        for (int li = 0; li < lines.Length; li++)
        {
            string lineText = lines[li].TrimEnd('\r');
            var para = new Paragraph();

            // Without per-character colours, each line becomes one Run in the block colour.
            if (block.CharColors == null || block.CharColors.Length == 0)
            {
                // 블록 색상 적용
                var color = (Color)ColorConverter.ConvertFromString(EditorData.Colors[Math.Clamp(block.ColorIndex, 0, 15)].HexRgb)!;
                para.Inlines.Add(new Run(lineText) { Foreground = new SolidColorBrush(color) });
            }
            else
            {
                // 글자별 색상: 같은 색이 이어지는 구간을 하나의 Run으로 묶음
                int i = 0;
                while (i < lineText.Length)
                {
                    // Positions past the end of CharColors take the block colour, and every index
                    // is clamped to 0..15.
                    int colorIdx = charPos + i < block.CharColors.Length 
                        ? Math.Clamp(block.CharColors[charPos + i], 0, 15) 
                        : Math.Clamp(block.ColorIndex, 0, 15);
                    
                    // Extends the run while the next character has the same colour, so 'ABC' with
                    // colours [1, 1, 2] gives Runs 'AB' and 'C'; characters past the end of
                    // CharColors continue the current run.
                    int j = i + 1;
                    while (j < lineText.Length)
                    {
                        int nextColorIdx = charPos + j < block.CharColors.Length 
                            ? Math.Clamp(block.CharColors[charPos + j], 0, 15) 
                            : colorIdx;
                        if (nextColorIdx != colorIdx) break;
                        j++;
                    }

                    var color = (Color)ColorConverter.ConvertFromString(EditorData.Colors[colorIdx].HexRgb)!;
                    para.Inlines.Add(new Run(lineText.Substring(i, j - i)) { Foreground = new SolidColorBrush(color) });
                    i = j;
                }

                // 빈 줄인 경우 Run이 하나도 추가되지 않아 Paragraph 내용이 비게 되므로 빈 Run 추가
                if (lineText.Length == 0)
                {
                    // Empty lines get an empty Run so the paragraph is not left without inlines.
                    var color = (Color)ColorConverter.ConvertFromString(EditorData.Colors[Math.Clamp(block.ColorIndex, 0, 15)].HexRgb)!;
                    para.Inlines.Add(new Run("") { Foreground = new SolidColorBrush(color) });
                }
            }

            rtb.Document.Blocks.Add(para);

            // 다음 줄의 색상 위치로 이동 (줄바꿈 한 글자 건너뛰기)
            charPos += lineText.Length;
            // The colour position moves past the line and one separator character; e.g. 'AB\nC'
            // reads A and B from positions 0 and 1 and C from position 3.
            if (li < lines.Length - 1)
            {
                charPos++;
            }
        }
    }


    /// <summary>
    /// Pushes block values into the spinners and editors, e.g. during a drag. Only controls that
    /// differ are rewritten, and _isLoading keeps their handlers from writing back.
    /// </summary>
    private void UpdateBlockListPreview()
    {
        _isLoading = true;
        for (int i = 0; i < MaxBlocks; i++)
        {
            var blk = _blocks[i];
            if (_blockXBoxes[i] is { } bX && bX.Text != blk.X.ToString()) bX.Text = blk.X.ToString();
            if (_blockYBoxes[i] is { } bY && bY.Text != blk.Y.ToString()) bY.Text = blk.Y.ToString();
            if (_blockWBoxes[i] is { } bW && bW.Text != blk.Width.ToString()) bW.Text = blk.Width.ToString();
            if (_blockHBoxes[i] is { } bH && bH.Text != blk.Height.ToString()) bH.Text = blk.Height.ToString();

            if (_blockRichTextBoxes[i] is { } rtb)
            {
                string txt = GetPlainText(rtb);
                string blkTxt = blk.Text ?? "";
                // The RichTextBox is rebuilt only when its plain text differs from the block, so
                // its formatting is otherwise kept.
                if (txt != blkTxt) SetRichTextContent(rtb, blk);
            }
        }
        _isLoading = false;
    }

    // === 이미지 브라우저 ===

    private void OnBrowseImage(int idx)
    {
        // Accepts raster images and DAT files as a block background.
        var dlg = new OpenFileDialog
        {
            Filter = "이미지/DAT (*.bmp;*.png;*.jpg;*.dat)|*.bmp;*.png;*.jpg;*.jpeg;*.dat",
            Title = "이미지 선택",
            InitialDirectory = AppPaths.ImageDir
        };
        if (dlg.ShowDialog(this) != true) return;
        // The GIF is dropped so that preview and saving switch back to the static block rendering.
        ClearGif();
        _blocks[idx].BackgroundImagePath = dlg.FileName;
        _modified = true; UpdateTitle();
        RebuildBlockPanels();
        LoadBlock(idx);
    }

    private void OnBrowseGif(int idx)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "GIF (*.gif)|*.gif",
            Title = "GIF 선택",
            InitialDirectory = AppPaths.VideoDir
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Frames are decoded first, so a failing GIF leaves the block and panels untouched and
            // only shows an error toast.
            LoadGifFrames(dlg.FileName);
            _blocks[idx].BackgroundImagePath = dlg.FileName;
            _modified = true; UpdateTitle();
            RebuildBlockPanels();
            LoadBlock(idx);
            StartGifAnimation();
        }
        catch (Exception ex)
        {
            DialogService.Instance.ShowToast($"GIF 로드 실패: {ex.Message}", ToastType.Error);
        }
    }

    private void LoadGifFrames(string gifPath)
    {
        // Decodes every GIF frame, composites it onto a canvas-sized target and stores it as
        // Rgb332, repeating frames to approximate their delays at a fixed 24 fps.
        using var stream = new FileStream(gifPath, FileMode.Open, FileAccess.Read);
        var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        int totalFrameCount = decoder.Frames.Count;

        // At this fixed rate each tick lasts 1000 / 24 ≈ 41.7 ms, which matches the 41 ms step
        // used below.
        _gifFps = 24;

        int W = CanvasWidth, H = CanvasHeight;

        // 캔버스에 프레임 합성용 타겟
        var renderTarget = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        // The render target is reused for all frames and keeps what was drawn before, so each
        // frame is composited over the previous result.
        var outputFrames = new List<byte[]>();

        for (int fi = 0; fi < totalFrameCount; fi++)
        {
            var frame = decoder.Frames[fi];

            // 프레임 메타데이터: 위치 오프셋 + 처리방법
            int frameLeft = 0, frameTop = 0, disposal = 0;
            // Default delay when metadata is absent or zero; 100 ms becomes 2 copies below.
            int delayMs = 100; // 기본 100ms (10fps) — 일부 인코더가 delay를 0 또는 낮은 값으로 저장하므로 언더샘플링 최소화
            try
            {
                if (frame.Metadata is BitmapMetadata meta)
                {
                    // GIF Image Descriptor: 프레임 좌측/상단 오프셋
                    var metaLeft = meta.GetQuery("/imgdesc/Left");
                    var metaTop = meta.GetQuery("/imgdesc/Top");
                    // Offsets and disposal come from the standard GIF metadata queries; results of
                    // other types are ignored and the defaults kept.
                    if (metaLeft is ushort l) frameLeft = l;
                    if (metaTop is ushort t) frameTop = t;

                    // Disposal method: 0=지정없음, 1=유지, 2=배경색으로 지움, 3=이전 프레임 복원
                    var disp = meta.GetQuery("/grctlext/Disposal");
                    if (disp is byte db) disposal = db;

                    // Delay: GIF는 1/100초 단위로 저장됨 → ms로 변환
                    var delayQuery = meta.GetQuery("/grctlext/Delay");
                    // GIF delays are in hundredths of a second, e.g. 5 → 50 ms; a zero delay keeps
                    // the 100 ms default.
                    if (delayQuery is ushort delay && delay > 0)
                        delayMs = delay * 10;
                }
            }
            catch { }

            // ── GIF 프레임을 캔버스에 합성 ──
            var dv = new DrawingVisual();
            // The first frame and frames with disposal 2 start from a black canvas; other frames
            // draw over what the target already holds.
            using (var dc = dv.RenderOpen())
            {
                // disposal=2(배경색으로 지움) 또는 첫 프레임: 검은 배경
                if (fi == 0 || disposal == 2)
                    dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, W, H));

                // Each frame is drawn at its own offset and pixel size, so a partial frame updates
                // only its region.
                dc.DrawImage(frame, new Rect(frameLeft, frameTop, frame.PixelWidth, frame.PixelHeight));
            }
            renderTarget.Render(dv);

            // 렌더링된 비트맵에서 Rgb332 픽셀 추출
            int stride = W * 4;
            // Pbgra32 stores bytes as B, G, R, A, which is why the channels are read in that order
            // below; alpha is dropped.
            var pixels = new byte[stride * H];
            renderTarget.CopyPixels(pixels, stride, 0);

            var rgb332 = new byte[W * H];
            for (int i = 0; i < W * H; i++)
            {
                byte b = pixels[i * 4], g = pixels[i * 4 + 1], r = pixels[i * 4 + 2];
                rgb332[i] = RgbConverter.PackRgb332(r, g, b);
            }

            // GIF delay → 모듈 스캔 주기(~41ms) 단위 프레임 반복
            // 언더샘플링 방지: 최소 1회 보장
            int repeatCount = Math.Max(1, (int)Math.Round(delayMs / 41.0));
            // Each frame is repeated round(delay / 41) times and at least once, e.g. 100 ms → 2,
            // 30 ms → 1, 250 ms → 6. The copies share one array because frames are not changed
            // afterwards.
            for (int r = 0; r < repeatCount; r++)
                outputFrames.Add(rgb332);
        }

        // State is assigned only after all frames have decoded, so an exception above leaves the
        // previous frames in place.
        _gifFrames = outputFrames.ToArray();
        _gifFrameCount = _gifFrames.Length;
        _gifWidth = W;
        _gifHeight = H;
    }

    private void StartGifAnimation()
    {
        // Any running timer is stopped first so that two timers never advance the same frame
        // index.
        StopGifAnimation();
        // A single frame needs no timer and stays as drawn.
        if (_gifFrames == null || _gifFrameCount <= 1) return;

        _gifCurrentFrame = 0;
        // 이미 LoadGifFrames에서 delay 기반으로 프레임 반복했으므로
        // 각 프레임당 1번씩만 표시, fps 간격으로 전진
        _gifTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, _gifFps))
        };
        _gifTimer.Tick += (_, _) =>
        {
            // Wraps to frame 0 after the last frame.
            _gifCurrentFrame = (_gifCurrentFrame + 1) % _gifFrameCount;
            RenderGifFrame();
        };
        _gifTimer.Start();
    }

    private void StopGifAnimation()
    {
        _gifTimer?.Stop();
        _gifTimer = null;
    }

    private void ClearGif()
    {
        // Dropping the frames turns IsGifMode off, so preview and saving return to block
        // rendering.
        StopGifAnimation();
        _gifFrames = null;
        _gifFrameCount = 0;
    }

    private void RenderGifFrame()
    {
        // Guards against a tick after the frames were cleared or replaced.
        if (_gifFrames == null || _gifCurrentFrame >= _gifFrameCount) return;
        LedRenderer.RenderRgb332(PreviewCanvas, _gifWidth, _gifHeight, _gifFrames[_gifCurrentFrame]);
        DrawSelectionOverlay();
    }

    /// <summary>
    /// GIF mode takes over from block rendering for both preview and saving.
    /// </summary>
    private bool IsGifMode => _gifFrames != null && _gifFrameCount > 0;

    /// <summary>GIF 프레임을 ANI 파일로 저장</summary>
    private bool DoSaveAni(string path)
    {
        if (_gifFrames == null || _gifFrameCount == 0) return false;
        // Animations are always written with an .ani extension, whatever extension the chosen path
        // had.
        string aniPath = Path.ChangeExtension(path, ".ani");
        try
        {
            byte[] aniData = AniFileBuilder.Build(_gifWidth, _gifHeight, _gifFps, _gifFrames);
            File.WriteAllBytes(aniPath, aniData);
            // The sidecar is written next to the .ani file, and the window then treats the .ani as
            // the current document.
            SaveBlocksSidecar(aniPath);
            _currentDatPath = aniPath; _modified = false; UpdateTitle();
            ResultDatPath = aniPath;
            DialogService.Instance.ShowToast($"ANI 저장 완료 ({_gifFrameCount}프레임, {aniData.Length}B)", ToastType.Success);
            return true;
        }
        catch (Exception ex)
        {
            DialogService.Instance.ShowAlertAsync("ANI 저장 실패", ex.Message, AlertType.Error);
            return false;
        }
    }

    // === 색상 팔레트 클릭 ===

    private void OnColorClick(object sender, MouseButtonEventArgs e)
    {
        // Sets the palette colour and applies it to the current selection in the active block's
        // editor; when that editor does not exist, it only re-renders.
        if (sender is Border border && border.Tag is int ci)
        {
            _selectedColorIndex = ci;
            _modified = true; UpdateTitle();
            UpdatePaletteSelection();
            // 선택된 텍스트에 색상 적용
            var rtb = _blockRichTextBoxes[_activeBlockIndex];
            if (rtb == null) { RenderPreview(); return; }
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(EditorData.Colors[ci].HexRgb)!);
            rtb.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
            // Focus returns to the editor after the palette click.
            rtb.Focus();
            RenderPreview();
        }
    }

    private void UpdatePaletteSelection()
    {
        // Highlight colour for the selected swatch; every other swatch gets a transparent border.
        var selBrush = new SolidColorBrush(Color.FromRgb(96, 165, 250));
        for (int i = 0; i < _colorBorders.Length; i++)
            _colorBorders[i].BorderBrush = i == _selectedColorIndex ? selBrush : Brushes.Transparent;
    }

    // === 이벤트 핸들러 ===

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoading) return;
        _modified = true; UpdateTitle();
        // Toolbar text edits are saved into the active block right away, before the preview is
        // scheduled.
        SaveCurrentBlock();
        SchedulePreviewUpdate();
    }

    private void OnFontSizeUp(object s, RoutedEventArgs e)
    {
        // Font-size buttons keep the value within 4..200 and ignore unparsable text.
        if (double.TryParse(txtFontSize.Text, out double sz))
            txtFontSize.Text = Math.Min(sz + 1, 200).ToString("F0");
    }

    private void OnFontSizeDown(object s, RoutedEventArgs e)
    {
        if (double.TryParse(txtFontSize.Text, out double sz))
            txtFontSize.Text = Math.Max(sz - 1, 4).ToString("F0");
    }

    private void OnAttributeChanged(object sender, SelectionChangedEventArgs e)
    {
        // The change reaches the block when the scheduled preview calls RenderToRgb332, which
        // saves the current block first.
        if (_isLoading) return;
        _modified = true; UpdateTitle();
        SchedulePreviewUpdate();
    }

    private void OnStyleToggle(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        _modified = true; UpdateTitle();
        SchedulePreviewUpdate();
    }

    private void OnHMulUp(object s, RoutedEventArgs e)
    {
        // Each step changes one axis by 1 within 1..9, and SetMultiplier then resets the other
        // axis.
        SetMultiplier(Math.Min(_hMultiplier + 1, 9), _vMultiplier);
    }

    private void OnHMulDown(object s, RoutedEventArgs e)
    {
        SetMultiplier(Math.Max(_hMultiplier - 1, 1), _vMultiplier);
    }

    private void OnVMulUp(object s, RoutedEventArgs e)
    {
        SetMultiplier(_hMultiplier, Math.Min(_vMultiplier + 1, 9));
    }

    private void OnVMulDown(object s, RoutedEventArgs e)
    {
        SetMultiplier(_hMultiplier, Math.Max(_vMultiplier - 1, 1));
    }

    /// <summary>가로/세로 배율 설정 후 UI 갱신 (가로 선택 시 세로 비활성, 세로 선택 시 가로 비활성)</summary>
    private void SetMultiplier(int h, int v)
    {
        // 둘 중 하나만 선택 가능 (가로 > 1이면 세로 = 1, 세로 > 1이면 가로 = 1)
        if (h > 1) v = 1;
        // h is checked first, so a request for (3, 2) becomes (3, 1), while (1, 2) stays as it is.
        if (v > 1) h = 1;

        _hMultiplier = h;
        _vMultiplier = v;

        // The text boxes are updated under _isLoading so their handlers do not react.
        _isLoading = true;
        txtHMultiplier.Text = h.ToString();
        txtVMultiplier.Text = v.ToString();
        _isLoading = false;

        // 비활성화 UI 반영
        txtVMultiplier.IsEnabled = (h <= 1);
        // The other axis's box is disabled while one multiplier is above 1.
        txtHMultiplier.IsEnabled = (v <= 1);

        // Resizing the canvas also re-lays out the blocks and renders the preview.
        UpdateCanvasSize();
        _modified = true;
        UpdateTitle();
    }

    /// <summary>화면 배율 변경 시 캔버스 + 창 크기 재계산</summary>
    private void UpdateCanvasSize()
    {
        // Resizes the preview canvas for the expanded LED canvas and grows or shrinks the window
        // by the same amount; e.g. going from multiplier 1 to 2 on 96 LEDs adds 769 - 385 = 384
        // units of width.
        double oldW = PreviewCanvas.Width;
        double oldH = PreviewCanvas.Height;
        int newW = CanvasWidth * (PixelSize + Gap) + Gap;
        int newH = CanvasHeight * (PixelSize + Gap) + Gap;
        PreviewCanvas.Width = newW;
        PreviewCanvas.Height = newH;

        // 창 크기도 캔버스 확장분만큼 조정 (폰트 크기 유지하면서 창만 넓힘/높임)
        if (!double.IsNaN(oldW) && !double.IsNaN(oldH))
        {
            double dw = newW - oldW;
            double dh = newH - oldH;
            // Skipped when the canvas had no explicit size yet (NaN); the window never drops below
            // MinWidth or MinHeight.
            if (dw != 0) Width = Math.Max(MinWidth, ActualWidth + dw);
            if (dh != 0) Height = Math.Max(MinHeight, ActualHeight + dh);
        }

        PreviewCanvas.UpdateLayout();
        // Block rectangles are recomputed for the new canvas, and the preview is rendered.
        RecalcBlockLayout();
    }

    /// <summary>보드 폰트 ON/OFF 토글</summary>
    private void OnBoardFontToggle(object sender, RoutedEventArgs e)
    {
        // Enabling board font disables the WPF font controls and enables the board size combo; the
        // null checks let the handler run even if it fires before every named control is
        // connected.
        _boardFontMode = chkBoardFont.IsChecked == true;

        if (cmbFontFamily != null) this.cmbFontFamily.IsEnabled = !_boardFontMode;
        if (txtFontSize != null) this.txtFontSize.IsEnabled = !_boardFontMode;
        if (btnBold != null) this.btnBold.IsEnabled = !_boardFontMode;
        if (btnItalic != null) this.btnItalic.IsEnabled = !_boardFontMode;
        if (btnUnderline != null) this.btnUnderline.IsEnabled = !_boardFontMode;
        if (cmbBoardFontSize != null) this.cmbBoardFontSize.IsEnabled = _boardFontMode;

        if (_boardFontMode)
            LoadBoardFont();

        _modified = true; UpdateTitle();
        SchedulePreviewUpdate();
    }

    /// <summary>보드 폰트 크기 변경</summary>
    private void OnBoardFontSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Size changes matter only in board-font mode, where they reload the font for the new
        // height.
        if (!_boardFontMode) return;
        LoadBoardFont();
        _modified = true; UpdateTitle();
        SchedulePreviewUpdate();
    }

    /// <summary>FONTSET FNT 워크스페이스 경로 (BelvarioTools에서 전달받음)</summary>
    public string? FontGroup1EngPath { get; set; }
    /// <summary>
    /// Font paths may be supplied by the caller; LoadBoardFont ignores a path whose file does not
    /// exist.
    /// </summary>
    public string? FontGroup1KorPath { get; set; }

    /// <summary>보드 폰트 로드 (BelvarioTools FONTSET 워크스페이스의 FNT 직접 사용)</summary>
    private void LoadBoardFont()
    {
        // The combo holds strings, so an unparsable or non-positive entry leaves the current
        // renderer and height unchanged.
        if (!int.TryParse(cmbBoardFontSize.SelectedItem as string, out int fontSize))
            return;
        if (fontSize <= 0) return;

        _boardFontTargetHeight = fontSize;

        // 실행 폴더의 Data\Font 경로 기반 검색
        var fontDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Font");
        // Caller-supplied paths take precedence; otherwise a Data\Font folder under the
        // application directory is searched.
        string? engPath = FontGroup1EngPath;
        string? korPath = FontGroup1KorPath;

        // 전달받지 않은 경우 기본 폴더에서 검색
        if (string.IsNullOrEmpty(engPath) || !File.Exists(engPath))
            engPath = FindFontFile(fontDir, "ENG", "08x16");
        // The KOR font falls back to a _UniCode-prefixed file when no plain one is found.
        if (string.IsNullOrEmpty(korPath) || !File.Exists(korPath))
        {
            korPath = FindFontFile(fontDir, "KOR", "16x16");
            if (string.IsNullOrEmpty(korPath))
                korPath = FindFontFile(fontDir, "KOR_UniCode", "16x16");
        }

        // Both files are required; if either cannot be found, the previous renderer, if any, stays
        // in use.
        if (string.IsNullOrEmpty(engPath) || string.IsNullOrEmpty(korPath)) return;

        // A new renderer is built on every successful load.
        _fntRenderer = new FntRenderer();
        _fntRenderer.LoadFonts(engPath, korPath);
    }

    private static string? FindFontFile(string dir, string prefix, string size)
    {
        // Tries three name patterns, from most to least specific, and returns the first file of
        // the first pattern that matches; it returns null when the folder does not exist or
        // nothing matches.
        if (!Directory.Exists(dir)) return null;
        var files = Directory.GetFiles(dir, $"{prefix} {size}-BELVARIO*.fnt");
        if (files.Length > 0) return files[0];
        files = Directory.GetFiles(dir, $"{prefix} {size}*.fnt");
        if (files.Length > 0) return files[0];
        files = Directory.GetFiles(dir, $"{prefix}_UniCode {size}*.fnt");
        return files.Length > 0 ? files[0] : null;
    }

    /// <summary>보드 폰트 렌더링 (FNT 비트맵 폰트)
    /// FntRenderer.RenderText()로 블록별 LED 픽셀 렌더링 후 캔버스에 배치</summary>
    private byte[] RenderBoardFontRgb888()
    {
        // Places blocks the same way as RenderBoardFont but produces three bytes per LED (R, G, B)
        // for 16-bit saving. Blocks without text stay black (zero). RenderToRgb888 checks
        // _fntRenderer before calling this.
        int W = CanvasWidth, H = CanvasHeight;
        var pixels = new byte[W * H * 3]; 

        int activeCount = ActiveBlockCount;
        for (int bi = 0; bi < activeCount; bi++)
        {
            var blk = _blocks[bi];
            if (string.IsNullOrEmpty(blk.Text)) continue;

            // 공유 유틸을 이용해 LED 배열 렌더링 → Rgb888(RGB 색상 팔레트) 변환
            var ledPixels = RenderBoardFontBlockRgb888(blk, _fntRenderer!, _boardFontTargetHeight);

            // 캔버스에 블록 배치
            for (int y = 0; y < blk.Height && blk.Y + y < H; y++)
            {
                for (int x = 0; x < blk.Width && blk.X + x < W; x++)
                {
                    // Source stride is the block width and the destination is offset by the block
                    // position; e.g. block X 48, row 2, x 5 on a 96-wide canvas → destination (2 *
                    // 96 + 53) * 3 = 735.
                    int srcIdx = (y * blk.Width + x) * 3;
                    int dstIdx = ((blk.Y + y) * W + (blk.X + x)) * 3;
                    // Pixels beyond the canvas or the rendered block are skipped, so blocks
                    // reaching past the edge are clipped.
                    if ((srcIdx + 2) < ledPixels.Length && (dstIdx + 2) < pixels.Length)
                    {
                        pixels[dstIdx]     = ledPixels[srcIdx];
                        pixels[dstIdx + 1] = ledPixels[srcIdx + 1];
                        pixels[dstIdx + 2] = ledPixels[srcIdx + 2];
                    }
                }
            }
        }

        return pixels;
    }

    // Bitmap 폰트 전용 Rgb888 렌더 헬퍼
    internal static byte[] RenderBoardFontBlockRgb888(EditorTextBlock block, FntRenderer renderer, int targetHeight)
    {
        // Renders one block with the FNT renderer, using palette indexes as colours, then expands
        // each index into its hex colour's R, G, B bytes.
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(renderer);

        int maxColorIdx = EditorData.Colors.Length - 1;
        // The background index is clamped to the palette, and the foreground to 0..15, before the
        // per-character colours are normalised.
        byte bgCi = (byte)Math.Clamp(block.BgColorIndex, 0, maxColorIdx);
        int fgCi = Math.Clamp(block.ColorIndex, 0, 15);
        var norm = CharColorCodec.Normalize(block.Text, block.CharColors, fgCi);

        byte[] ledPixels;
        // Empty normalised text gives a block filled with the background index.
        if (norm.Text.Length == 0)
        {
            ledPixels = new byte[block.Width * block.Height];
            Array.Fill(ledPixels, bgCi);
        }
        else
        {
            var textColors = new byte[norm.Text.Length];
            for (int ci = 0; ci < textColors.Length; ci++)
            {
                int safeCi = Math.Clamp(norm.Colors[ci], 0, maxColorIdx);
                textColors[ci] = (byte)safeCi;
            }

            // Each byte the renderer returns is treated as a palette index in the conversion
            // below.
            ledPixels = renderer.RenderText(
                norm.Text,
                block.Width,
                block.Height,
                textColors,
                bgCi,
                targetHeight);
        }

        // 색상 인덱스 -> Rgb888 변환 (EditorData.Colors[idx].HexRgb Hex 기준 추출)
        var pixels = new byte[ledPixels.Length * 3];
        for (int idx = 0; idx < ledPixels.Length; idx++)
        {
            int colorIdx = Math.Clamp(ledPixels[idx], 0, maxColorIdx);
            string hex = EditorData.Colors[colorIdx].HexRgb; // "#RRGGBB"
            // Hex pairs are read at positions 1, 3 and 5, so palette strings must have the #RRGGBB
            // form; e.g. '#FF8000' → 255, 128, 0.
            pixels[idx * 3]     = Convert.ToByte(hex.Substring(1, 2), 16);
            pixels[idx * 3 + 1] = Convert.ToByte(hex.Substring(3, 2), 16);
            pixels[idx * 3 + 2] = Convert.ToByte(hex.Substring(5, 2), 16);
        }

        return pixels;
    }

    /// <summary>보드 폰트 렌더링 (FNT 비트맵 폰트)
    /// FntRenderer.RenderText()로 블록별 LED 픽셀 렌더링 후 캔버스에 배치</summary>
    private byte[] RenderBoardFont()
    {
        // Composes all active blocks into one Rgb332 canvas with the FNT renderer; blocks without
        // text are skipped and leave 0.
        int W = CanvasWidth, H = CanvasHeight;
        var pixels = new byte[W * H]; // RGB332 렌더링 결과물

        int activeCount = ActiveBlockCount;
        for (int bi = 0; bi < activeCount; bi++)
        {
            var blk = _blocks[bi];
            if (string.IsNullOrEmpty(blk.Text)) continue;

            // _fntRenderer is non-null here because RenderToRgb332 checks it before calling.
            var ledPixels = RenderBoardFontBlock(blk, _fntRenderer!, _boardFontTargetHeight);

            // 캔버스에 블록 배치
            for (int y = 0; y < blk.Height && blk.Y + y < H; y++)
            {
                for (int x = 0; x < blk.Width && blk.X + x < W; x++)
                {
                    // One byte per LED: the source index is y * block width + x, and the
                    // destination is (block Y + y) * canvas width + block X + x; out-of-range
                    // positions are skipped.
                    int srcIdx = y * blk.Width + x;
                    int dstIdx = (blk.Y + y) * W + (blk.X + x);
                    if (srcIdx < ledPixels.Length && dstIdx < pixels.Length)
                        pixels[dstIdx] = ledPixels[srcIdx];
                }
            }
        }

        return pixels;
    }

    // PC 보드 폰트 렌더링 전용 헬퍼
    public static byte[] RenderBoardFontBlock(EditorTextBlock block, FntRenderer renderer, int targetHeight)
    {
        // Works like RenderBoardFontBlockRgb888 but passes Rgb332 colour bytes to the renderer, so
        // its output is already in the preview and DAT pixel format.
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(renderer);

        byte bgRgb332 = HexToRgb332(EditorData.Colors[Math.Clamp(block.BgColorIndex, 0, EditorData.Colors.Length - 1)].HexRgb);
        int fgCi = Math.Clamp(block.ColorIndex, 0, 15);
        var norm = CharColorCodec.Normalize(block.Text, block.CharColors, fgCi);
        
        // Empty text yields a block filled with the Rgb332 background colour.
        if (norm.Text.Length == 0)
        {
            var blank = new byte[block.Width * block.Height];
            Array.Fill(blank, bgRgb332);
            return blank;
        }

        // 문자별 색상 배열을 Rgb332로 변환
        var textColors = new byte[norm.Text.Length];
        for (int ci = 0; ci < textColors.Length; ci++)
        {
            int safeCi = Math.Clamp(norm.Colors[ci], 0, EditorData.Colors.Length - 1);
            textColors[ci] = HexToRgb332(EditorData.Colors[safeCi].HexRgb);
        }

        return renderer.RenderText(
            norm.Text,
            block.Width,
            block.Height,
            textColors,
            bgRgb332,
            targetHeight);
    }

    /// <summary>#RRGGBB → Rgb332 변환</summary>
    private static byte HexToRgb332(string hexRgb)
    {
        // Packs the top 3 bits of red into bits 0–2, the top 3 bits of green into bits 3–5 and the
        // top 2 bits of blue into bits 6–7; e.g. #FF0000 → 7, #00FF00 → 56, #0000FF → 192. Short
        // or empty strings give 0.
        if (string.IsNullOrEmpty(hexRgb) || hexRgb.Length < 7) return 0;
        byte r = Convert.ToByte(hexRgb.Substring(1, 2), 16);
        byte g = Convert.ToByte(hexRgb.Substring(3, 2), 16);
        byte b = Convert.ToByte(hexRgb.Substring(5, 2), 16);
        return (byte)(((r >> 5) & 7) |
                       (((g >> 5) & 7) << 3) |
                       (((b >> 6) & 3) << 6));
    }


    /// <summary>
    /// Flattens line breaks to spaces and cuts the text to max characters plus '...'; e.g. a
    /// 20-character file name with max 12 keeps its first 12 characters.
    /// </summary>
    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = s.Replace("\r", "").Replace("\n", " ").Trim();
        return s.Length > max ? s[..max] + "..." : s;
    }

    // === 미리보기 ===

    private int ActiveBlockCount => _splitActive ? 2 : 1;

    private void SchedulePreviewUpdate()
    {
        // Restarting the timer means that only the last of several quick edits renders, 100 ms
        // after it.
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    /// <summary>
    /// Hit-tests the preview from the top block down and starts dragging the block that was hit, or
    /// the active block when empty space is clicked.
    /// </summary>
    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(PreviewCanvas);
        const int px = PixelSize + Gap, gap = Gap;
        var (offX, offY) = LedRenderer.GetCenterOffset(PreviewCanvas, CanvasWidth, CanvasHeight, px, gap);

        // Canvas units become LED coordinates by removing the centring offset and dividing by 4;
        // e.g. 41 units right of the offset → LED 10.
        int pixelX = (int)((pos.X - offX) / px);
        int pixelY = (int)((pos.Y - offY) / px);

        int blockCount = ActiveBlockCount;

        // 1. 클릭된 블록 검사 (위에서부터)
        for (int bi = blockCount - 1; bi >= 0; bi--)
        {
            // Later blocks are drawn on top, so they are tested first.
            var blk = _blocks[bi];

            if (!string.IsNullOrEmpty(blk.BackgroundImagePath))
            {
                // A background image counts as hit within its own pixel size from the block
                // origin, which can differ from the block rectangle.
                var (iw, ih) = GetBgImageSize(blk.BackgroundImagePath);
                if (pixelX >= blk.X && pixelX < blk.X + iw && pixelY >= blk.Y && pixelY < blk.Y + ih)
                {
                    LoadBlock(bi);
                    StartDrag(pos, blk);
                    return;
                }
            }

            if (!string.IsNullOrEmpty(blk.Text?.Replace("\r", "").Replace("\n", " ") ?? ""))
            {
                // Text counts as hit within its measured extent, so clicking blank space inside a
                // block does not select it in this step.
                var (tw, th) = MeasureText(blk);
                if (pixelX >= blk.X && pixelX < blk.X + tw && pixelY >= blk.Y && pixelY < blk.Y + th)
                {
                    LoadBlock(bi);
                    StartDrag(pos, blk);
                    return;
                }
            }
        }

        // 2. 빈 영역 클릭 시 편집 중인 블록으로 드래그 시작
        if (_activeBlockIndex >= 0 && _activeBlockIndex < blockCount)
        {
            // Only the active block is dragged, and only when it is one of the shown blocks.
            StartDrag(pos, _blocks[_activeBlockIndex]);
        }
    }

    private void StartDrag(System.Windows.Point pos, EditorTextBlock blk)
    {
        _isDragging = true;
        _dragStart = pos;
        _dragStartX = blk.X;
        _dragStartY = blk.Y;
        // Capturing the mouse keeps move and up events coming to the canvas when the pointer
        // leaves it.
        Mouse.Capture(PreviewCanvas);
    }

    /// <summary>텍스트 픽셀 크기 계산 (FormattedText 기반, Multiplier 미반영)</summary>
    private (int Width, int Height) MeasureText(EditorTextBlock blk)
    {
        // Returns the text's extent in LEDs as it would be drawn: board-font mode asks the FNT
        // renderer, otherwise WPF text is wrapped at the block width.
        string plain = blk.Text?.Replace("\r", "").Replace("\n", " ") ?? "";
        if (string.IsNullOrEmpty(plain)) return (0, 0);

        if (_boardFontMode && _fntRenderer != null)
            return _fntRenderer.MeasureText(plain, _boardFontTargetHeight, blk.Width);

        // 글자 사이에 폭 없는 공백을 넣어 글자 단위 줄바꿈 (서러게이트 쌍 보존)
        string safePlain = string.Join("\u200B", plain.EnumerateRunes().Select(r => r.ToString()));

        // The wrapping setup matches RenderToRgb332, so the hit area follows the layout that is
        // saved.
        var font = new FontFamily(blk.FontFamily ?? "Malgun Gothic");
        var weight = blk.Bold ? FontWeights.Bold : FontWeights.Normal;
        var style = blk.Italic ? FontStyles.Italic : FontStyles.Normal;
        var typeface = new Typeface(font, style, weight, FontStretches.Normal);
        // FormattedText needs the pixels-per-DIP value of the window's display.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        var ft = new FormattedText(
            safePlain,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            Math.Clamp(blk.FontSize, 4, 200),
            Brushes.White,
            dpi);

        // 전송 엔진과 완벽한 자동 줄바꿈 시뮬레이션 연동
        ft.MaxTextWidth = Math.Max(1, blk.Width);

        // Sizes are rounded up, and the height covers all wrapped lines because MaxTextWidth is
        // the block width.
        return ((int)Math.Ceiling(ft.Width), (int)Math.Ceiling(ft.Height));
    }

    /// <summary>배경 이미지/GIF/DAT 픽셀 크기 반환</summary>
    private static (int Width, int Height) GetBgImageSize(string path)
    {
        // Files that do not exist or cannot be read count as 16 x 16, so the block still has a
        // clickable area.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return (16, 16);
        var bmp = LoadAsBitmapSource(path);
        if (bmp == null) return (16, 16);
        return (bmp.PixelWidth, bmp.PixelHeight);
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Moves are ignored unless a block that is currently shown is being dragged.
        if (!_isDragging || _activeBlockIndex < 0 || _activeBlockIndex >= ActiveBlockCount) return;
        var pos = e.GetPosition(PreviewCanvas);
        const int px = PixelSize + Gap;
        // Offsets are whole LEDs truncated toward zero, e.g. moving 10 units → 2 LEDs; X and Y are
        // then clamped to 0..canvas size.
        int dx = (int)((pos.X - _dragStart.X) / px);
        int dy = (int)((pos.Y - _dragStart.Y) / px);
        _blocks[_activeBlockIndex].X = Math.Clamp(_dragStartX + dx, 0, CanvasWidth);
        _blocks[_activeBlockIndex].Y = Math.Clamp(_dragStartY + dy, 0, CanvasHeight);
        // The spinners are synced and the preview is rendered directly on every move, bypassing
        // the debounce.
        UpdateBlockListPreview();
        RenderPreview();
    }

    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The drag marks the document modified only when it ends, and the panels are rebuilt so
        // the spinners show the final position.
        if (_isDragging)
        {
            _modified = true; UpdateTitle();
            RebuildBlockPanels();
        }
        _isDragging = false;
        Mouse.Capture(null);
    }

    // === 파일 조작 ===

    private void OnLoadDat(object sender, RoutedEventArgs e)
    {
        // Asks to save or discard first, then tries the sidecar, then the legacy header, and
        // finally falls back to a plain background image.
        if (_modified && !ConfirmDiscard()) return;
        var dlg = new OpenFileDialog
        {
            Filter = "DAT/ANI (*.dat;*.ani)|*.dat;*.ani",
            Title = "파일 열기",
            InitialDirectory = AppPaths.ImageDir
        };
        if (dlg.ShowDialog(this) != true) return;

        // Any animation is dropped and the active block reset, so LoadBlock(0) does not save stale
        // toolbar values over the loaded blocks.
        ClearGif();
        _activeBlockIndex = -1;

        // 1순위: .blocks.json 사이드카 (이 프로그램이 저장한 파일 — 가장 정확)
        if (LoadBlocksSidecar(dlg.FileName))
        {
            _currentDatPath = dlg.FileName;
            _modified = false; UpdateTitle();
            _isLoading = true;
            RebuildBlockPanels();
            _isLoading = false;
            LoadBlock(0);
            return;
        }

        // 2순위: 레거시 DAT 헤더 파싱 (보안문구/전광판이 저장한 파일)
        if (LoadLegacyDatMetadata(dlg.FileName))
        {
            // Legacy files restore the split and block rectangles only; the text stays empty.
            _currentDatPath = dlg.FileName;
            _modified = false; UpdateTitle();
            _isLoading = true;
            RebuildBlockPanels();
            _isLoading = false;
            LoadBlock(0);
            DialogService.Instance.ShowToast("레거시 파일: 위치·분할만 복원됨 — 텍스트는 다시 입력하세요", ToastType.Info);
            return;
        }

        // 폴백: 단순 배경 이미지로 로드
        _blocks[0].BackgroundImagePath = dlg.FileName;
        // Fallback: the file becomes block 0's background, and the other block settings do not
        // change.
        _currentDatPath = dlg.FileName;
        _modified = false; UpdateTitle();
        _isLoading = true;
        RebuildBlockPanels();
        _isLoading = false;
        LoadBlock(0);
    }

    /// <summary>
    /// 레거시 DAT 파일 헤더에서 편집 파라미터 읽기 (보안문구/전광판 포맷)
    /// </summary>
    private bool LoadLegacyDatMetadata(string datPath)
    {
        try
        {
            // Reads the split layout and block rectangles from a legacy DAT header. For an
            // unrecognised file it returns false before changing anything; once it returns true,
            // the blocks and split fields have been overwritten.
            if (!File.Exists(datPath)) return false;
            byte[] raw = File.ReadAllBytes(datPath);
            // The file must be at least the header size and must begin with the expected two
            // signature bytes.
            if (raw.Length < LegacyDatHeader.HeaderSize) return false; // 288바이트 이상
            // 시그니처 유효성 검사
            if (raw[0] != 1 || raw[1] != 0xFD) return false;

            // The byte at offset 41 is read as the division kind, and the byte at offset 119 as
            // the division count.
            byte divKind = raw[41];
            byte divCount = raw[119];

            if (divKind == 0)
            {
                // An unsplit file becomes one block sized by the 16-bit values at offsets 4 and 6,
                // with the file itself as background taken from source position 0, 0.
                int videoW = BitConverter.ToUInt16(raw, 4);
                int videoH = BitConverter.ToUInt16(raw, 6);
                if (videoW <= 0 || videoH <= 0) return false;
                _bFormKind = 0;
                _splitActive = false;
                ShowSplitUI(false);
                _blocks[0].Text = "";
                _blocks[0].X = 0; _blocks[0].Y = 0; _blocks[0].Width = videoW; _blocks[0].Height = videoH;
                _blocks[0].BackgroundImagePath = datPath;
                _blocks[0].BgSrcX = 0; _blocks[0].BgSrcY = 0;
                return true;
            }

            // Split files are accepted only for kinds 1, 2, 4 and 5 with at least two divisions;
            // anything else returns false.
            if ((divKind == 1 || divKind == 2 || divKind == 4 || divKind == 5) && divCount >= 2)
            {
                // Offsets 45 and 46 hold sizes in 16-LED units, e.g. 3 → 48; offset 44 is kept as
                // the split size in those units.
                int splitPos = raw[45] * 16; // Unit to pixel
                int splitDSize = raw[46] * 16;
                int divisionEdge = raw[44];

                if (splitPos <= 0 || splitDSize <= 0) return false;

                // 메인 블록 좌표 오프셋
                int b0Off = 214;
                
                // The main block rectangle is four 16-bit values at offset 214 (x, y, w, h)
                // followed by an RGB colour at +8; the split block uses the same layout 12 bytes
                // later.
                int x1 = BitConverter.ToUInt16(raw, b0Off);
                int y1 = BitConverter.ToUInt16(raw, b0Off + 2);
                int w1 = BitConverter.ToUInt16(raw, b0Off + 4);
                int h1 = BitConverter.ToUInt16(raw, b0Off + 6);

                // 서브 블록 좌표 오프셋
                int b1Off = b0Off + 12;
                int x2 = BitConverter.ToUInt16(raw, b1Off);
                int y2 = BitConverter.ToUInt16(raw, b1Off + 2);
                int w2 = BitConverter.ToUInt16(raw, b1Off + 4);
                int h2 = BitConverter.ToUInt16(raw, b1Off + 6);

                if (w1 <= 0 || h1 <= 0 || w2 <= 0 || h2 <= 0) return false;

                // 영역 경계 검증
                w1 = Math.Min(w1, splitPos - x1);
                // Widths are limited to splitPos minus the block X, heights to splitDSize minus
                // the block Y, and the split block's Y to 0..splitDSize - 1; a result of zero or
                // less rejects the file.
                h1 = Math.Min(h1, splitDSize - y1);
                w2 = Math.Min(w2, splitPos - x2);
                h2 = Math.Min(h2, splitDSize - y2);
                y2 = Math.Max(0, Math.Min(y2, splitDSize - 1));

                if (w1 <= 0 || h1 <= 0 || w2 <= 0 || h2 <= 0) return false;

                // 색상값 추출
                int c1 = ApproximateColorIndex(raw[b0Off + 8], raw[b0Off + 9], raw[b0Off + 10]);
                // Stored RGB colours are mapped to the nearest palette entries.
                int c2 = ApproximateColorIndex(raw[b1Off + 8], raw[b1Off + 9], raw[b1Off + 10]);

                _bFormKind = divKind;
                // A stored split size of 0 falls back to 3 units.
                _bFormSize = divisionEdge > 0 ? divisionEdge : 3;
                _splitActive = true;
                ShowSplitUI(true);
                
                _blocks[0].Text = "";
                _blocks[0].X = x1; _blocks[0].Y = y1;
                _blocks[0].Width = w1; _blocks[0].Height = h1;
                _blocks[0].ColorIndex = c1;
                _blocks[0].BackgroundImagePath = datPath;
                // Each block shows the DAT as its background, cropped from the block's own
                // position, so the original pixels appear under the block.
                _blocks[0].BgSrcX = x1; _blocks[0].BgSrcY = y1;
                
                _blocks[1].Text = "";
                _blocks[1].X = x2; _blocks[1].Y = y2;
                _blocks[1].Width = w2; _blocks[1].Height = h2;
                _blocks[1].ColorIndex = c2;
                _blocks[1].BackgroundImagePath = datPath;
                _blocks[1].BgSrcX = x2; _blocks[1].BgSrcY = y2;
                return true;
            }
            return false;
        }
        catch
        {
            // Any read or parse exception counts as an unrecognised file.
            return false;
        }
    }

    /// <summary>RGB(0~255) 색상 값을 EditorData 16색 배열 중 가장 근사한 인덱스 계산</summary>
    private static int ApproximateColorIndex(byte r, byte g, byte b)
    {
        // Picks the nearest palette entry by squared RGB distance, and ties keep the earlier index
        // because the comparison is strict; e.g. (250, 10, 10) against #FF0000 gives 25 + 100 +
        // 100 = 225.
        int bestIdx = 1; // 기본값 Red
        double minDist = double.MaxValue;
        for (int i = 0; i < EditorData.Colors.Length; i++)
        {
            var mc = (Color)ColorConverter.ConvertFromString(EditorData.Colors[i].HexRgb)!;
            double dist = Math.Pow(r - mc.R, 2) + Math.Pow(g - mc.G, 2) + Math.Pow(b - mc.B, 2);
            if (dist < minDist)
            {
                minDist = dist;
                bestIdx = i;
            }
        }
        return bestIdx;
    }

    private void UpdateTitle()
    {
        // The title shows the file name, with ' *' while modified, or the bare title when no file
        // is set.
        string name = string.IsNullOrEmpty(_currentDatPath) ? "" : Path.GetFileName(_currentDatPath);
        Title = string.IsNullOrEmpty(name) ? "콘텐츠 편집" : (_modified ? $"콘텐츠 편집 - {name} *" : $"콘텐츠 편집 - {name}");
    }

    private void OnNewFile(object sender, RoutedEventArgs e)
    {
        // Replaces both blocks with defaults sized to the canvas and lays them out again; the
        // split state, multipliers and effect settings stay as they were.
        if (_modified && !ConfirmDiscard()) return;
        _blocks[0] = new EditorTextBlock();
        _blocks[1] = new EditorTextBlock();
        for (int i = 0; i < MaxBlocks; i++)
        {
            if (_blocks[i].Width <= 0) _blocks[i].Width = CanvasWidth;
            if (_blocks[i].Height <= 0) _blocks[i].Height = CanvasHeight;
        }
        _currentDatPath = "";
        _modified = false;
        ClearGif();
        // RecalcBlockLayout rebuilds the panels and renders the blank preview.
        RecalcBlockLayout();
        UpdateTitle();
    }

    private void OnSaveDat(object sender, RoutedEventArgs e)
    {
        // Without a current path, Save behaves as Save As.
        if (string.IsNullOrEmpty(_currentDatPath))
        {
            OnSaveAsDat(sender, e);
            return;
        }
        DoSaveDat(_currentDatPath);
    }

    private void OnSaveAsDat(object sender, RoutedEventArgs e)
    {
        // Default file name, filter and folder follow GIF mode: .ani in the video folder,
        // otherwise .dat in the image folder.
        string defaultDat = string.IsNullOrEmpty(_currentDatPath) ? (IsGifMode ? "animation.ani" : "content.dat") : Path.GetFileName(_currentDatPath);
        var dlg = new SaveFileDialog
        {
            Filter = IsGifMode ? "ANI 파일 (*.ani)|*.ani" : "DAT 파일 (*.dat)|*.dat",
            FileName = defaultDat,
            InitialDirectory = IsGifMode ? AppPaths.VideoDir : AppPaths.ImageDir
        };
        if (dlg.ShowDialog() != true) return;
        DoSaveDat(dlg.FileName);
    }

    /// <summary>DAT 파일(.dat) 저장 (다중화면 확장 레이아웃 지원)</summary>
    private bool DoSaveDat(string path)
    {
        // Saves the active block first, then sends GIF mode to ANI. Otherwise it checks the
        // colour-depth rules and writes either a 16-bit single frame or a 256-colour file,
        // followed by the sidecar. It returns true only when the file was written.
        SaveCurrentBlock();
        if (IsGifMode)
        {
            if (_colorDepthIndex == 1)
                DialogService.Instance.ShowToast("애니메이션(ANI)은 256색으로 저장됩니다.", ToastType.Info);
            return DoSaveAni(path);
        }

        // A document that is not in GIF mode but was given an .ani name is written as .dat.
        if (Path.GetExtension(path).Equals(".ani", StringComparison.OrdinalIgnoreCase))
            path = Path.ChangeExtension(path, ".dat");

        // 16-bit output is refused for splits and expansion with a warning toast, and nothing is
        // written.
        var blockReason = GetColorDepthBlockReason(_colorDepthIndex, IsGifMode, _bFormKind, _hMultiplier, _vMultiplier);
        if (blockReason != null)
        {
            DialogService.Instance.ShowToast(blockReason, ToastType.Warning);
            return false;
        }
        WarnIfColorDepthMismatch();

        // The 16-bit path renders RGB888 and packs it behind the RGB565 header; null means no
        // active block has text or an image.
        if (_colorDepthIndex == 1)
        {
            var rgb888 = RenderToRgb888();
            if (rgb888 == null)
            {
                DialogService.Instance.ShowToast("콘텐츠를 입력하세요.", ToastType.Info);
                return false;
            }

            try
            {
                var dat = BuildSingleFrameDatBytes(rgb888, CanvasWidth, CanvasHeight, _colorDepthIndex);
                // FileMode.Create truncates an existing file.
                using (var fs = new FileStream(path, FileMode.Create)) fs.Write(dat, 0, dat.Length);
                SaveBlocksSidecar(path); _currentDatPath = path; _modified = false; UpdateTitle(); ResultDatPath = path;
                DialogService.Instance.ShowToast("DAT 파일 저장 완료", ToastType.Success);
                return true;
            }
            catch (Exception ex) { DialogService.Instance.ShowAlertAsync("저장 실패", ex.Message, AlertType.Error); return false; }
        }

        var rgb332 = RenderToRgb332();
        if (rgb332 == null) { DialogService.Instance.ShowToast("콘텐츠를 입력하세요.", ToastType.Info); return false; }

        try
        {
            // 다중화면 여부(4배/5배/9배) 결정
            int maxMul = Math.Max(_hMultiplier, _vMultiplier);
            // With expansion, the header uses the single-panel size and the larger multiplier as
            // frame count; e.g. multiplier 3 on 96 x 32 gives three frames of 3072 bytes.
            if (maxMul > 1)
            {
                // 다중화면: 패널 단위 프레임 레이아웃 적용
                byte[] header = LegacyDatHeader.Build(LedWidth, LedHeight, 3, maxMul, TextImageColorFormat.Palette256x3Plane);
                byte[] multiData = ConvertToMultiFrame(rgb332);
                using (var fs = new FileStream(path, FileMode.Create)) { fs.Write(header, 0, header.Length); fs.Write(multiData, 0, multiData.Length); }
            }
            else
            {
                // 일반 화면: 기본 레거시 헤더 생성
                byte[] hdr = BuildDatHeader();
                // Without expansion, the header comes from the split layout and is followed by the
                // whole canvas as one Rgb332 frame.
                using (var fs = new FileStream(path, FileMode.Create)) { fs.Write(hdr, 0, hdr.Length); fs.Write(rgb332, 0, rgb332.Length); }
            }
            // Sidecar, current path, modified flag and ResultDatPath are updated only after the
            // DAT has been written.
            SaveBlocksSidecar(path); _currentDatPath = path; _modified = false; UpdateTitle(); ResultDatPath = path;
            DialogService.Instance.ShowToast("DAT 파일 저장 완료", ToastType.Success);
            return true;
        }
        catch (Exception ex) { DialogService.Instance.ShowAlertAsync("저장 실패", ex.Message, AlertType.Error); return false; }
    }

    private byte[] ConvertToMultiFrame(byte[] rgb332)
    {
        // Splits the expanded canvas into per-panel frames of LedWidth x LedHeight bytes each,
        // stored one after another.
        int panelSize = LedWidth * LedHeight;
        int totalFrames = Math.Max(_hMultiplier, _vMultiplier);
        var mulData = new byte[panelSize * totalFrames];

        if (_hMultiplier > 1)
        {
            for (int fh = 0; fh < _hMultiplier; fh++)
                for (int y = 0; y < LedHeight; y++)
                    for (int x = 0; x < LedWidth; x++)
                    {
                        // Horizontal expansion: frame fh takes columns from fh * LedWidth onward.
                        // E.g. with LedWidth 96 and multiplier 3 (canvas 288 wide), LED (5, 2) of
                        // frame 1 maps from 2 * 288 + 96 + 5 = 677 to 3072 + 2 * 96 + 5 = 3269.
                        int srcIdx = y * CanvasWidth + fh * LedWidth + x;
                        int dstIdx = fh * panelSize + y * LedWidth + x;
                        if (srcIdx < rgb332.Length && dstIdx < mulData.Length) mulData[dstIdx] = rgb332[srcIdx];
                    }
        }
        else
        {
            // Vertical expansion: panels are already stacked row by row in the canvas, so a
            // straight copy puts each panel in its own frame.
            Array.Copy(rgb332, mulData, Math.Min(rgb332.Length, mulData.Length));
        }
        return mulData;
    }

    // === 전광판 적용 (결과 반환) ===

    private void OnApplyToSchedule(object sender, RoutedEventArgs e)
    {
        // Makes sure the document is saved, offering Save As for a new one. It then copies the
        // blocks, layout and effect settings into the result properties and closes with
        // DialogResult true.
        SaveCurrentBlock();
        // A failed or cancelled save keeps the window open and leaves the results unset.
        if (_modified || string.IsNullOrEmpty(_currentDatPath))
        {
            if (!EnsureSaved()) return;
        }
        // Both blocks are returned as clones, even without a split.
        ResultBlocks = new[] { _blocks[0].Clone(), _blocks[1].Clone() };
        ResultBFormKind = _bFormKind;
        ResultBFormSize = _bFormSize;
        ResultDatPath = _currentDatPath;
        ResultHMultiplier = _hMultiplier;
        ResultVMultiplier = _vMultiplier;
        ResultMainEnterEffect = _blockEffect[0];
        ResultMainEnterDirection = _blockEffectDir[0];
        ResultMainExitEffect = _blockExitEffect[0];
        ResultMainExitDirection = _blockExitDir[0];
        ResultSpeed = _blockSpeed[0];
        ResultHoldTime = _blockHoldTime[0];
        ResultSplitEnterEffect = _blockEffect[1];
        ResultSplitEnterDirection = _blockEffectDir[1];
        ResultSplitExitEffect = _blockExitEffect[1];
        ResultSplitExitDirection = _blockExitDir[1];
        ResultSplitSpeed = _blockSpeed[1];
        ResultSplitHoldTime = _blockHoldTime[1];
        HasEffectData = true;
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }

    /// <summary>저장되지 않은 변경사항 확인 — 필요 시 저장</summary>
    private bool EnsureSaved()
    {
        // For a new document, success is judged by whether Save As set a current path; an
        // unmodified file counts as saved without being written again.
        if (string.IsNullOrEmpty(_currentDatPath))
        {
            // 새 파일인 경우 — 저장 대화창 표시
            OnSaveAsDat(this, new RoutedEventArgs());
            return !string.IsNullOrEmpty(_currentDatPath);
        }
        return !_modified || DoSaveDat(_currentDatPath);
    }

    // === 인라인 저장 확인 다이얼로그 ===

    private enum SaveDialogAction { None, Closing, Discard }
    /// <summary>
    /// Tells the overlay handlers what is being answered: closing the window, or a discard prompt
    /// from ConfirmDiscard.
    /// </summary>
    private SaveDialogAction _saveDialogAction;
    /// <summary>
    /// Answer to the discard prompt: true means saved, false means discarded and null means
    /// cancelled.
    /// </summary>
    private bool? _saveDialogResult;
    /// <summary>
    /// Lets the second Close call pass through OnWindowClosing after the user has answered.
    /// </summary>
    private bool _isClosing; // 닫기 확인 후 실제 닫기 통과 플래그

    /// <summary>
    /// Shows the inline overlay; the answer arrives through the Yes, No and Cancel handlers.
    /// </summary>
    private void ShowSaveDialog(SaveDialogAction action)
    {
        _saveDialogAction = action;
        _saveDialogResult = null;
        SaveOverlay.Visibility = Visibility.Visible;
    }

    private void OnSaveDialogYes(object sender, RoutedEventArgs e)
    {
        // Yes saves first; if the save fails or is cancelled, nothing further happens, and a
        // discard prompt's result stays null, which counts as cancel.
        SaveOverlay.Visibility = Visibility.Collapsed;
        SaveCurrentBlock();
        if (!EnsureSaved()) return;
        if (_saveDialogAction == SaveDialogAction.Closing)
        {
            // _modified is cleared as well, so OnWindowClosing would let the close pass even
            // without _isClosing.
            _isClosing = true;
            _modified = false;
            Close();
        }
        else if (_saveDialogAction == SaveDialogAction.Discard)
        {
            _saveDialogResult = true;
        }
    }

    private void OnSaveDialogNo(object sender, RoutedEventArgs e)
    {
        // No closes without saving, or answers the discard prompt with false.
        SaveOverlay.Visibility = Visibility.Collapsed;
        if (_saveDialogAction == SaveDialogAction.Closing)
        {
            _isClosing = true;
            _modified = false;
            Close();
        }
        else if (_saveDialogAction == SaveDialogAction.Discard)
        {
            _saveDialogResult = false;
        }
    }

    private void OnSaveDialogCancel(object sender, RoutedEventArgs e)
    {
        // Cancel only hides the overlay; for a window close, the close was already cancelled in
        // OnWindowClosing.
        SaveOverlay.Visibility = Visibility.Collapsed;
        _saveDialogResult = null;
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // 이미 확인 후 닫기가 요청된 경우 — 취소하지 않고 닫기 진행
        if (_isClosing) return;
        // Closing with unsaved changes is cancelled and the overlay is shown instead; the Yes and
        // No handlers then call Close again.
        if (!_modified) return;
        e.Cancel = true;
        ShowSaveDialog(SaveDialogAction.Closing);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the GIF timer so it does not keep rendering after the window has closed.
        StopGifAnimation();
        base.OnClosed(e);
    }

    private bool ConfirmDiscard()
    {
        // Waits for the inline overlay's answer by running a nested dispatcher frame. It returns
        // false only on cancel, and true when the user saved or chose to discard.
        if (!_modified) return true;
        _saveDialogResult = null;
        ShowSaveDialog(SaveDialogAction.Discard);

        // 인라인 다이얼로그 응답 대기
        var frame = new System.Windows.Threading.DispatcherFrame();
        // The frame ends when any handler collapses the overlay.
        void Handler(object? s, DependencyPropertyChangedEventArgs ev)
        {
            if (SaveOverlay.Visibility == Visibility.Collapsed)
                frame.Continue = false;
        }
        // Subscribed before the frame is pushed and removed afterwards, so later visibility
        // changes do not touch this frame.
        SaveOverlay.IsVisibleChanged += Handler;
        // PushFrame keeps processing UI messages and returns once frame.Continue becomes false.
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        SaveOverlay.IsVisibleChanged -= Handler;

        if (!_saveDialogResult.HasValue) return false; // 취소
        return true;
    }

    // === Rgb332 렌더링 ===

    public byte[]? RenderToRgb332()
    {
        // Renders the active blocks into one Rgb332 byte per LED of the canvas, or returns null
        // when no active block has non-blank text or a background image; it saves the current
        // block first so the toolbar state is included.
        SaveCurrentBlock();
        int activeCount = ActiveBlockCount;

        // 텍스트나 이미지가 없으면 렌더링하지 않음
        bool hasContent = false;
        for (int i = 0; i < activeCount; i++)
        {
            if (!string.IsNullOrEmpty(_blocks[i].Text?.Trim()))
            {
                hasContent = true;
                break;
            }
            if (!string.IsNullOrEmpty(_blocks[i].BackgroundImagePath))
            {
                hasContent = true;
                break;
            }
        }

        if (!hasContent) return null;

        // 보드 폰트 모드: FNT 비트맵 폰트로 별도 렌더링
        if (_boardFontMode && _fntRenderer != null)
            return RenderBoardFont();

        // WPF path: paint a black canvas, draw each block clipped to its rectangle with background
        // and then text, and read the pixels back.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var dv = new DrawingVisual();

        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, CanvasWidth, CanvasHeight));

            for (int i = 0; i < activeCount; i++)
            {
                var blk = _blocks[i];
                // 블록 영역 클리핑
                dc.PushClip(new RectangleGeometry(new Rect(blk.X, blk.Y, blk.Width, blk.Height)));

                // 배경 이미지/DAT 그리기 (편집 블록 데이터 주체)
                DrawBackgroundImage(dc, blk.BackgroundImagePath, blk.X, blk.Y, blk.Width, blk.Height, blk.BgSrcX, blk.BgSrcY);

                // 텍스트 그리기
                string text = blk.Text?.Replace("\r", "").Replace("\n", " ") ?? "";
                // Line breaks were turned into spaces and \r dropped, so the text wraps by block
                // width alone.
                if (!string.IsNullOrEmpty(text))
                {
                    // 다양한 언어 비트맵 클리핑 방지 자동 줄바꿈 완벽 시뮬레이션 연동
                    string safeText = string.Join("\u200B", text.EnumerateRunes().Select(r => r.ToString()));

                    // The block colour is the base, and per-character colours, when present, are
                    // applied over it below.
                    var fg = (Color)ColorConverter.ConvertFromString(EditorData.Colors[Math.Clamp(blk.ColorIndex, 0, 15)].HexRgb)!;
                    var fontFam = new FontFamily(blk.FontFamily ?? "Malgun Gothic");
                    var wg = blk.Bold ? FontWeights.Bold : FontWeights.Normal;
                    var st = blk.Italic ? FontStyles.Italic : FontStyles.Normal;
                    var tf = new Typeface(fontFam, st, wg, FontStretches.Normal);
                    double sz = Math.Clamp(blk.FontSize, 4, 200);

                    var ft = new FormattedText(safeText, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        tf, sz, new SolidColorBrush(fg), dpi);
                    // Wrapping width is the block width, at least 1; text taller than the block is
                    // cut by the clip.
                    ft.MaxTextWidth = Math.Max(1, blk.Width);
                    if (blk.Underline) ft.SetTextDecorations(TextDecorations.Underline);

                    if (blk.CharColors != null && blk.CharColors.Length > 0)
                    {
                        var norm = CharColorCodec.Normalize(blk.Text, blk.CharColors, blk.ColorIndex);
                        CharColorHelper.ApplyToFormattedText(ft, norm);
                    }

                    // Text starts at the block's top-left corner, drawn over the background image.
                    dc.DrawText(ft, new System.Windows.Point(blk.X, blk.Y));
                }
                // Pops the block clip so the next block is not clipped by this one.
                dc.Pop();
            }
        }

        // Rendered at 96 DPI so that one unit is one LED pixel.
        var target = new RenderTargetBitmap(CanvasWidth, CanvasHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(dv);
        int stride = CanvasWidth * 4;
        var pixels = new byte[stride * CanvasHeight];
        target.CopyPixels(pixels, stride, 0);

        // Pbgra32 bytes are B, G, R, A, and each pixel is packed to Rgb332 by RgbConverter.
        var result = new byte[CanvasWidth * CanvasHeight];
        for (int i = 0; i < CanvasWidth * CanvasHeight; i++)
        {
            byte b = pixels[i * 4], g = pixels[i * 4 + 1], r = pixels[i * 4 + 2];
            result[i] = RgbConverter.PackRgb332(r, g, b);
        }

        return result;
    }

    public byte[]? RenderToRgb888()
    {
        // Uses the same drawing as RenderToRgb332 but returns three bytes per LED in R, G, B
        // order, for 16-bit saving.
        SaveCurrentBlock();
        int activeCount = ActiveBlockCount;
        bool hasContent = false;
        for (int i = 0; i < activeCount; i++)
        {
            if (!string.IsNullOrEmpty(_blocks[i].Text?.Trim())) { hasContent = true; break; }
            if (!string.IsNullOrEmpty(_blocks[i].BackgroundImagePath)) { hasContent = true; break; }
        }
        if (!hasContent) return null;
        if (_boardFontMode && _fntRenderer != null) return RenderBoardFontRgb888();

        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, CanvasWidth, CanvasHeight));
            for (int i = 0; i < activeCount; i++)
            {
                var blk = _blocks[i];
                dc.PushClip(new RectangleGeometry(new Rect(blk.X, blk.Y, blk.Width, blk.Height)));
                DrawBackgroundImage(dc, blk.BackgroundImagePath, blk.X, blk.Y, blk.Width, blk.Height, blk.BgSrcX, blk.BgSrcY);
                string text = blk.Text?.Replace("\r", "").Replace("\n", " ") ?? "";
                if (!string.IsNullOrEmpty(text))
                {
                    string safeText = string.Join("\u200B", text.EnumerateRunes().Select(r => r.ToString()));
                    var fg = (Color)ColorConverter.ConvertFromString(EditorData.Colors[Math.Clamp(blk.ColorIndex, 0, 15)].HexRgb)!;
                    var fontFam = new FontFamily(blk.FontFamily ?? "Malgun Gothic");
                    var wg = blk.Bold ? FontWeights.Bold : FontWeights.Normal;
                    var st = blk.Italic ? FontStyles.Italic : FontStyles.Normal;
                    var tf = new Typeface(fontFam, st, wg, FontStretches.Normal);
                    double sz = Math.Clamp(blk.FontSize, 4, 200);
                    var ft = new FormattedText(safeText, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, sz, new SolidColorBrush(fg), dpi);
                    ft.MaxTextWidth = Math.Max(1, blk.Width);
                    if (blk.Underline) ft.SetTextDecorations(TextDecorations.Underline);
                    if (blk.CharColors != null && blk.CharColors.Length > 0)
                    {
                        var norm = CharColorCodec.Normalize(blk.Text, blk.CharColors, blk.ColorIndex);
                        CharColorHelper.ApplyToFormattedText(ft, norm);
                    }
                    dc.DrawText(ft, new System.Windows.Point(blk.X, blk.Y));
                }
                dc.Pop();
            }
        }
        var target = new RenderTargetBitmap(CanvasWidth, CanvasHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(dv);
        int stride = CanvasWidth * 4;
        var pixels = new byte[stride * CanvasHeight];
        target.CopyPixels(pixels, stride, 0);
        var result = new byte[CanvasWidth * CanvasHeight * 3];
        for (int i = 0; i < CanvasWidth * CanvasHeight; i++)
        {
            // Channels are reordered from Pbgra32's B, G, R into R, G, B.
            result[i * 3] = pixels[i * 4 + 2];     // R
            result[i * 3 + 1] = pixels[i * 4 + 1]; // G
            result[i * 3 + 2] = pixels[i * 4];      // B
        }
        return result;
    }

    // === 헬퍼 ===

    private void RenderPreview()
    {
        // Skips rendering when the canvas does not exist yet; in GIF mode the current frame is
        // shown instead of the blocks.
        if (this.PreviewCanvas == null) return;

        if (IsGifMode)
        {
            RenderGifFrame();
            return;
        }

        // With no content, the LED grid is drawn empty.
        var rgb332 = RenderToRgb332();
        if (rgb332 != null)
            LedRenderer.RenderRgb332(PreviewCanvas, CanvasWidth, CanvasHeight, rgb332);
        else
            LedRenderer.Render(PreviewCanvas, CanvasWidth, CanvasHeight, "", 0);

        // 블록 영역 테두리 표시
        DrawSelectionOverlay();
    }

    private void DrawSelectionOverlay()
    {
        // Draws a dashed outline over the rendered LEDs for each shown block, cyan for the active
        // block and grey for the others.
        const int px = PixelSize + Gap, gap = Gap;
        var (offX, offY) = LedRenderer.GetCenterOffset(PreviewCanvas, CanvasWidth, CanvasHeight, px, gap);

        int blockCount = ActiveBlockCount;
        for (int i = 0; i < blockCount; i++)
        {
            var blk = _blocks[i];
            // Blocks with zero or negative size get no outline.
            if (blk.Width <= 0 || blk.Height <= 0) continue;

            bool isSelected = i == _activeBlockIndex;
            var border = new Rectangle
            {
                Width = blk.Width * px,
                Height = blk.Height * px,
                Stroke = new SolidColorBrush(isSelected ? Color.FromRgb(0, 255, 255) : Color.FromRgb(96, 96, 96)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                Fill = Brushes.Transparent
            };
            // Positions use the same 4-unit LED pitch and centring offset as hit testing, e.g.
            // block X 48 → 192 units right of the offset.
            Canvas.SetLeft(border, offX + blk.X * px);
            Canvas.SetTop(border, offY + blk.Y * px);
            PreviewCanvas.Children.Add(border);
        }
    }

    private byte[] BuildDatHeader()
    {
        // Unsplit documents get a single-screen header for the whole canvas. Split documents pass
        // the kind, the size in 16-LED units and the rectangle of each active block.
        if (_bFormKind == 0)
        {
            // 단일 화면 헤더 생성
            return LegacyDatHeader.Build(CanvasWidth, CanvasHeight, 3, 1, TextImageColorFormat.Palette256x3Plane);
        }

        int activeCount = ActiveBlockCount;
        var blockRects = new (int x, int y, int w, int h)[activeCount];
        for (int i = 0; i < activeCount; i++)
            blockRects[i] = (_blocks[i].X, _blocks[i].Y, _blocks[i].Width, _blocks[i].Height);

        return LegacyDatHeader.Build(CanvasWidth, CanvasHeight, 3, 1, _bFormKind, _bFormSize, blockRects, TextImageColorFormat.Palette256x3Plane);
    }

    /// <summary>배경 이미지 그리기
    /// 1) PNG/JPG/BMP → WPF ImageSource
    /// 2) DAT → RGB332 픽셀 읽기 → 비트맵화
    /// 3) srcX/srcY + 대상 크기 → CroppedBitmap으로 잘라 그리기</summary>
    private static void DrawBackgroundImage(DrawingContext dc, string imagePath,
        int dstX, int dstY, int dstW = 0, int dstH = 0,
        int srcX = 0, int srcY = 0)
    {
        // Draws a block's background: the whole image at natural size when no crop or target size
        // is given, otherwise a crop from (srcX, srcY) limited to the image edges.
        var bmp = LoadAsBitmapSource(imagePath);
        if (bmp == null) return;

        // 원본 전체 표시
        if (srcX == 0 && srcY == 0 && (dstW <= 0 || dstH <= 0))
        {
            dc.DrawImage(bmp, new Rect(dstX, dstY, bmp.PixelWidth, bmp.PixelHeight));
            return;
        }

        // 소스 영역 잘라서 그림
        int cropW = dstW > 0 ? dstW : bmp.PixelWidth;
        int cropH = dstH > 0 ? dstH : bmp.PixelHeight;
        // 유효 범위 클램프
        cropW = Math.Min(cropW, bmp.PixelWidth - srcX);
        cropH = Math.Min(cropH, bmp.PixelHeight - srcY);
        if (cropW <= 0 || cropH <= 0) return;

        var cropped = new CroppedBitmap(bmp, new Int32Rect(srcX, srcY, cropW, cropH));
        cropped.Freeze();
        dc.DrawImage(cropped, new Rect(dstX, dstY, cropW, cropH));
    }

    /// <summary>이미지를 WPF BitmapSource로 로드
    /// - BMP/PNG/JPG → BitmapImage 로드
    /// - DAT → RGB332 픽셀 → WriteableBitmap 변환</summary>
    private static BitmapSource? LoadAsBitmapSource(string path)
    {
        // Returns null for empty paths, files that do not exist, DAT files that DatFileService
        // cannot load, and images that fail to decode.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

        if (path.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
        {
            // DAT 파일: RGB332 픽셀 읽어서 비트맵화
            var svc = new DatFileService();
            var result = svc.Load(path);
            if (result == null) return null;
            // DAT pixels are Rgb332 and are converted to a Bgra32 bitmap.
            var (w, h, rgb332) = result.Value;
            return Rgb332ToBitmapSource(w, h, rgb332);
        }

        // 일반 이미지 (BMP, PNG, JPG, GIF)
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            // OnLoad reads the whole file during EndInit, so the file is not held open, and Freeze
            // makes the bitmap immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }

    /// <summary>Rgb332 픽셀 → WriteableBitmap (Bgra32)</summary>
    private static WriteableBitmap Rgb332ToBitmapSource(int w, int h, byte[] rgb332)
    {
        var bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        var pixels = new byte[w * h * 4];
        for (int i = 0; i < w * h && i < rgb332.Length; i++)
        {
            byte b = rgb332[i];
            // Unpacks the layout that HexToRgb332 produces (red in bits 0–2, green in bits 3–5,
            // blue in bits 6–7) and scales each field to 0..255, e.g. 7 → full red and 192 → full
            // blue.
            int ri = b & 0x07, gi = (b >> 3) & 0x07, blI = (b >> 6) & 0x03;
            pixels[i * 4 + 0] = (byte)(blI * 255 / 3);     // B
            pixels[i * 4 + 1] = (byte)(gi * 255 / 7);      // G
            pixels[i * 4 + 2] = (byte)(ri * 255 / 7);      // R
            pixels[i * 4 + 3] = 255;                        // A
        }
        // Stride is w * 4 bytes; pixels beyond the length of rgb332 stay zero, which is
        // transparent black.
        bmp.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
        bmp.Freeze();
        return bmp;
    }



    private FontFamily GetSelectedFontFamily()
    {
        // Returns the selected family from the item Tag, or the default family when nothing
        // suitable is selected.
        if (cmbFontFamily.SelectedItem is ComboBoxItem item && item.Tag is FontFamily ff)
            return ff;
        return new FontFamily("Malgun Gothic");
    }

    // ======================== 편집 정보 사이드카 ========================

    /// <summary>DAT 경로에 대응하는 .blocks.json 사이드카 경로</summary>
    private static string SidecarPath(string datPath) => datPath + ".blocks.json";

    /// <summary>
    /// Writes the editing state as indented JSON next to the saved file, e.g. 'content.dat' →
    /// 'content.dat.blocks.json'; this covers the layout, board font, multipliers, active blocks
    /// and their effects. Failures are logged and shown but do not fail the save.
    /// </summary>
    private void SaveBlocksSidecar(string datPath)
    {
        try
        {
            // Only active blocks are written, so the split block is absent when no split is shown.
            int activeCount = ActiveBlockCount;
            var data = new BlocksSidecar
            {
                BFormKind = _bFormKind,
                BFormSize = _bFormSize,
                BlockCount = activeCount,
                BoardFontMode = _boardFontMode,
                BoardFontSizeIndex = cmbBoardFontSize.SelectedIndex,
                HMultiplier = _hMultiplier,
                VMultiplier = _vMultiplier,
                Blocks = Enumerable.Range(0, activeCount).Select(i => new BlockData
                {
                    Text = _blocks[i].Text,
                    FontFamily = _blocks[i].FontFamily,
                    FontSize = _blocks[i].FontSize,
                    Bold = _blocks[i].Bold,
                    Italic = _blocks[i].Italic,
                    Underline = _blocks[i].Underline,
                    FontIndex = _blocks[i].FontIndex,
                    ColorIndex = _blocks[i].ColorIndex,
                    BgColorIndex = _blocks[i].BgColorIndex,
                    CharColors = _blocks[i].CharColors,
                    X = _blocks[i].X,
                    Y = _blocks[i].Y,
                    Width = _blocks[i].Width,
                    Height = _blocks[i].Height,
                    BackgroundImagePath = _blocks[i].BackgroundImagePath,
                    EffectType = _blockEffect[i],
                    EffectDirection = _blockEffectDir[i],
                    ExitEffectType = _blockExitEffect[i],
                    ExitEffectDirection = _blockExitDir[i],
                    Speed = _blockSpeed[i],
                    HoldTimeIndex = _blockHoldTime[i]
                }).ToArray()
            };
            string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SidecarPath(datPath), json);
        }
        catch (Exception ex)
        {
            // Logging is wrapped on its own so that a logging failure still lets the toast appear.
            try { App.Services.GetRequiredService<LogService>().Warn("편집 정보(.blocks.json) 저장 실패 — 다음 열기 시 텍스트 재입력 필요: " + ex.Message); } catch { }
            DialogService.Instance.ShowToast("편집 정보 저장 실패 — 다음 열기 시 텍스트 재입력 필요", ToastType.Error);
        }
    }

    /// <summary>
    /// Restores the editing state from the sidecar; for a file that does not exist, invalid JSON or
    /// an empty block list, it returns false before anything is changed.
    /// </summary>
    private bool LoadBlocksSidecar(string datPath)
    {
        string sidecar = SidecarPath(datPath);
        if (!File.Exists(sidecar)) return false;
        try
        {
            var data = JsonSerializer.Deserialize<BlocksSidecar>(File.ReadAllText(sidecar));
            if (data?.Blocks == null || data.Blocks.Length == 0) return false;

            _bFormKind = data.BFormKind;
            // A non-positive stored split size falls back to 3 units.
            _bFormSize = data.BFormSize > 0 ? data.BFormSize : 3;
            _splitActive = data.BFormKind > 0;
            ShowSplitUI(_splitActive);

            // BlockCount is clamped to 1..2 and limited by the array length, so blocks not present
            // in the file keep their current values.
            int blockCount = Math.Clamp(data.BlockCount, 1, MaxBlocks);
            for (int i = 0; i < blockCount && i < data.Blocks.Length; i++)
            {
                var bd = data.Blocks[i];
                _blocks[i].Text = bd.Text ?? "";
                _blocks[i].FontFamily = bd.FontFamily ?? "Malgun Gothic";
                _blocks[i].FontSize = bd.FontSize > 0 ? bd.FontSize : 12;
                _blocks[i].Bold = bd.Bold;
                _blocks[i].Italic = bd.Italic;
                _blocks[i].Underline = bd.Underline;
                _blocks[i].FontIndex = bd.FontIndex;
                _blocks[i].ColorIndex = bd.ColorIndex;
                _blocks[i].BgColorIndex = bd.BgColorIndex;
                _blocks[i].CharColors = bd.CharColors;
                _blocks[i].X = bd.X;
                _blocks[i].Y = bd.Y;
                _blocks[i].Width = bd.Width;
                _blocks[i].Height = bd.Height;
                _blocks[i].BackgroundImagePath = bd.BackgroundImagePath ?? "";

                _blockEffect[i] = bd.EffectType;
                _blockEffectDir[i] = bd.EffectDirection;
                _blockExitEffect[i] = bd.ExitEffectType;
                _blockExitDir[i] = bd.ExitEffectDirection;
                _blockSpeed[i] = bd.Speed;
                _blockHoldTime[i] = bd.HoldTimeIndex;
            }

            // SetMultiplier ends in RecalcBlockLayout, which overwrites the block rectangles, so
            // the stored X and Y are reapplied below; stored multipliers of 1 leave the current
            // expansion as it is.
            if (data.HMultiplier > 1 || data.VMultiplier > 1)
            {
                SetMultiplier(data.HMultiplier, data.VMultiplier);
            }

            // CanvasSize(Multiplier)가 변경되었어도 저장된 블록 좌표를 다시 적용합니다.
            for (int i = 0; i < blockCount && i < data.Blocks.Length; i++)
            {
                var bd = data.Blocks[i];
                _blocks[i].X = bd.X;
                _blocks[i].Y = bd.Y;
            }

            // Board-font mode is restored by setting the controls directly with the same enabling
            // as OnBoardFontToggle, and the font is then reloaded.
            if (data.BoardFontMode)
            {
                cmbBoardFontSize.SelectedIndex = Math.Clamp(data.BoardFontSizeIndex, 0, cmbBoardFontSize.Items.Count - 1);
                chkBoardFont.IsChecked = true;
                _boardFontMode = true;
                cmbFontFamily.IsEnabled = false;
                txtFontSize.IsEnabled = false;
                btnBold.IsEnabled = false;
                btnItalic.IsEnabled = false;
                btnUnderline.IsEnabled = false;
                cmbBoardFontSize.IsEnabled = true;
                LoadBoardFont();
            }
            return true;
        }
        catch { return false; }
    }

    // ======================== 편집 정보 사이드카 끝 ========================

    /// <summary>.blocks.json 사이드카 직렬화 타입</summary>
    private class BlocksSidecar
    {
        public int DivisionKind { get; set; }
        /// <summary>
        /// BFormKind and BFormSize mirror _bFormKind and _bFormSize; the initialisers supply the
        /// defaults for properties absent from the JSON.
        /// </summary>
        public int BFormKind { get; set; }
        public int BFormSize { get; set; } = 3;
        /// <summary>
        /// Number of entries written to Blocks; LoadBlocksSidecar clamps it to 1..2.
        /// </summary>
        public int BlockCount { get; set; }
        public bool BoardFontMode { get; set; }
        /// <summary>
        /// Index into the board-font size combo, 2 by default.
        /// </summary>
        public int BoardFontSizeIndex { get; set; } = 2;
        public int HMultiplier { get; set; } = 1;
        public int VMultiplier { get; set; } = 1;
        public BlockData[] Blocks { get; set; } = Array.Empty<BlockData>();
    }

    /// <summary>
    /// Per-block snapshot of the EditorTextBlock fields plus the effect settings held in the
    /// window's arrays.
    /// </summary>
    private class BlockData
    {
        public string? Text { get; set; }
        public string? FontFamily { get; set; }
        public double FontSize { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public int FontIndex { get; set; }
        public int ColorIndex { get; set; }
        public int BgColorIndex { get; set; } = 0;
        /// <summary>
        /// Palette index per character as produced by CharColorCodec.Compress; null means the block
        /// colour applies throughout.
        /// </summary>
        public int[]? CharColors { get; set; }
        public int EffectType { get; set; }
        public int EffectDirection { get; set; }
        /// <summary>
        /// -1 means no exit effect, as in _blockExitEffect.
        /// </summary>
        public int ExitEffectType { get; set; }
        public int ExitEffectDirection { get; set; }
        public int Speed { get; set; }
        public int HoldTimeIndex { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string? BackgroundImagePath { get; set; }
    }
}
