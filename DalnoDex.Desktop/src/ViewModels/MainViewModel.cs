/*
 * Backs the main window. It holds the schedule, settings, simulator and live-output view models,
 * and turns menu, toolbar and context-menu actions into edits of the selected schedule entry or
 * into commands sent through the connection and message services. Schedule actions read
 * ScheduleVm.SelectedIndex, check it, change the chosen ScheduleEntryItem, then set
 * ScheduleVm.Modified and call RefreshPreview so the unsaved flag and the preview follow. LED size
 * is the configured column and row counts times 16, read fresh from SettingService at each use, so
 * a size applied in SettingsVm takes effect without caching. Connecting switches the transport,
 * connects, runs an echo test, publishes the outcome on the EventBus and may warm the firmware
 * cache.
 */
using System.Collections.ObjectModel;
using System.Windows;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DibdProtocol.Protocol;
using DibdProtocol.Model;

namespace DalnoDex.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Services are injected once and kept; LED size and color settings are read through
    /// _settingService.Current at each use rather than copied here.
    /// </summary>
    private readonly ConnectionService _connectionService;
    private readonly SettingService _settingService;
    private readonly MessageService _messageService;
    private readonly LogService _logService;
    private readonly EventBus _eventBus;
    private readonly DatFileService _datFileService;
    private readonly BlockTransferService _blockTransferService;
    private readonly FirmwareService _firmwareService;
    /// <summary>
    /// Pixel size is the module count times 16, e.g. 8 columns by 2 rows gives 128 by 32; these
    /// properties have no setter, so ScreenSizeApplied raises their change notifications by hand.
    /// </summary>
    public int LedPixelWidth => _settingService.Current.DisplayColumnSize * 16;
    public int LedPixelHeight => _settingService.Current.DisplayRowSize * 16;
    /// <summary>
    /// Exposes the LogService's own collection, so the view binds to the same instance the service
    /// appends to.
    /// </summary>
    public ObservableCollection<LogEntry> Logs => _logService.Logs;
    public LogService LogServiceInstance => _logService;
    public SettingService SettingServiceInstance => _settingService;
    /// <summary>
    /// Child view models are injected rather than built here; methods below reach into them for
    /// entries, page count and font slots.
    /// </summary>
    public ScheduleViewModel ScheduleVm { get; }
    public SettingsViewModel SettingsVm { get; }
    public SimulatorViewModel SimulatorVm { get; }
    public LiveOutputViewModel LiveOutputVm { get; }

    /// <summary>
    /// Refreshed every second by the timer created in the constructor.
    /// </summary>
    [ObservableProperty] private string _currentTimeText = "";

    /// <summary>
    /// Index 0 is the fallback when the startup theme matches no swatch, so its position matters;
    /// IsSelected is the only selection state, and SelectTheme keeps at most one swatch set.
    /// </summary>
    public IReadOnlyList<ThemeSwatch> ThemeSwatches { get; } = new[]
    {
        new ThemeSwatch(ThemeId.Light,       "라이트",   "#F5F5F5", "#60A5FA"),
        new ThemeSwatch(ThemeId.DarkSlate,   "Slate",    "#0F172A", "#60A5FA"),
        new ThemeSwatch(ThemeId.DarkGitHub,  "GitHub",   "#0D1117", "#58A6FF"),
        new ThemeSwatch(ThemeId.DarkObsidian,"Obsidian", "#1E1E1E", "#7F6DF2"),
        new ThemeSwatch(ThemeId.DarkCursor,  "Cursor",   "#1E1E1E", "#007ACC"),
    };

    /// <summary>
    /// The true default is replaced in the constructor by the saved setting; later changes flow
    /// back to settings through OnIsLogExpandedChanged.
    /// </summary>
    [ObservableProperty] private bool _isLogExpanded = true;

    /// <summary>
    /// Wires the screen-size event, starts the clock and restores theme and log state; nothing here
    /// connects to or talks to the device.
    /// </summary>
    public MainViewModel(
        ConnectionService connectionService,
        SettingService settingService,
        MessageService messageService,
        LogService logService,
        ScheduleViewModel scheduleVm,
        SettingsViewModel settingsVm,
        SimulatorViewModel simulatorVm,
        LiveOutputViewModel liveOutputVm,
        EventBus eventBus,
        DatFileService datFileService,
        BlockTransferService blockTransferService,
        FirmwareService firmwareService)
    {
        _connectionService = connectionService;
        _settingService = settingService;
        _messageService = messageService;
        _logService = logService;
        ScheduleVm = scheduleVm;
        SettingsVm = settingsVm;
        SimulatorVm = simulatorVm;
        LiveOutputVm = liveOutputVm;
        _eventBus = eventBus;
        _datFileService = datFileService;
        _blockTransferService = blockTransferService;
        _firmwareService = firmwareService;

        // On every applied screen size the LED size properties are re-announced and ScheduleVm's
        // NewFileCommand is run.
        SettingsVm.ScreenSizeApplied += () =>
        {
            OnPropertyChanged(nameof(LedPixelWidth));
            OnPropertyChanged(nameof(LedPixelHeight));
            ScheduleVm.NewFileCommand.Execute(null);
        };

        // DispatcherTimer raises Tick on the UI thread, so the observable property can be set
        // directly; the ddd part uses the current culture's abbreviated day name.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => CurrentTimeText = DateTime.Now.ToString("yy-MM-dd (ddd) HH:mm:ss");
        timer.Start();
        // Set once right away so the clock is not blank until the first tick a second later.
        CurrentTimeText = DateTime.Now.ToString("yy-MM-dd (ddd) HH:mm:ss");

        // 초기 활성화 (부팅 시 설정된 테마)
        var initial = ThemeSwatches.FirstOrDefault(s => s.Id == ThemeManager.Current) ?? ThemeSwatches[0];
        // FirstOrDefault falls back to the first swatch when ThemeManager.Current matches none.
        // The log flag below is written to the backing field, bypassing the generated setter, so
        // neither PropertyChanged nor OnIsLogExpandedChanged runs and the just-loaded value is not
        // saved straight back.
        initial.IsSelected = true;

        // 로그 펼침/접힘 상태 복원
        _isLogExpanded = settingService.Current.IsLogExpanded;
    }

    /// <summary>
    /// Called by the source-generated IsLogExpanded setter when the value changes; the record
    /// "with" copy changes only this flag in the stored settings.
    /// </summary>
    partial void OnIsLogExpandedChanged(bool value)
        => _settingService.Update(s => s with { IsLogExpanded = value });

    /// <summary>
    /// Updates swatch selection, the live theme and the saved setting in that order; an id missing
    /// from ThemeSwatches leaves every swatch unselected but is still applied and saved.
    /// </summary>
    public void SelectTheme(ThemeId id)
    {
        foreach (var s in ThemeSwatches) s.IsSelected = (s.Id == id);
        ThemeManager.Apply(id);
        _settingService.SetProperty("themeId", ThemeManager.Serialize(id));
    }

    // ─── 상단 메뉴/툴바 명령 ───
    [RelayCommand]
    private void NewFile() => ScheduleVm.NewFileCommand.Execute(null);
    /// <summary>
    /// These menu and toolbar file commands only forward to ScheduleVm's commands with a null
    /// parameter, so file handling lives there.
    /// </summary>
    [RelayCommand]
    private void OpenFile() => ScheduleVm.OpenFileCommand.Execute(null);
    [RelayCommand]
    private void SaveFile() => ScheduleVm.SaveFileCommand.Execute(null);
    [RelayCommand]
    private void SaveFileAs() => ScheduleVm.SaveFileAsCommand.Execute(null);

    /// <summary>
    /// Runs in a fixed order: switch transport, connect, echo test, optional firmware warmup. The
    /// color-mode gate is refreshed after the switch and again at the very end, after the echo and
    /// warmup have run.
    /// </summary>
    [RelayCommand]
    private async Task ConnectAsync()
    {
        var settings = _settingService.Current;

        // 전송 중이면 연결 방식 변경이 차단된다.
        try
        {
            // Switching first means a blocked switch during an active transfer session returns
            // before any connect attempt is made.
            await _connectionService.SwitchTransportAsync(settings.ConnectType);
        }
        catch (TransferSessionActiveException ex)
        {
            _logService.Warn($"연결 변경 차단: {ex.Message}");
            DialogService.Instance.ShowToast(ex.Message, ToastType.Warning);
            return;
        }

        SettingsVm.RefreshColorModeGate();

        var result = await _connectionService.ConnectAsync(settings);
        if (!result.IsSuccess)
        {
            // A busy transfer is recognised only by this fixed Korean phrase in the error text;
            // any other wording falls through to the generic failure toast.
            if (result.Error?.Contains("전송 작업 진행 중") == true)
            {
                _logService.Warn($"연결 차단: {result.Error}");
                DialogService.Instance.ShowToast(result.Error!, ToastType.Warning);
                return;
            }

            // 상세 사유는 ConnectionService가 이미 안내했으므로 디버그 로그에만 남기고 일반 안내만 띄운다.
            _logService.Debug($"연결 설정 실패(ConnectionService에서 이미 안내): {result.Error}");
            DialogService.Instance.ShowToast("연결 실패 — 케이블·설정을 확인하세요", ToastType.Error);
            return;
        }

        // From here the link is connected; the echo result below only decides which
        // ConnectionChangedEvent and toast follow, and a failed echo does not disconnect.
        var portInfo = MessageService.GetPortInfo(settings);
        _logService.Info($"연결 테스트: {portInfo}");
        bool echoOk = false;
        try
        {
            var echoData = new byte[] { 0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39 }; // 연결 테스트 페이 로드 ASCII 0~9
            var resp = await _messageService.SendHexAsync(HexCommand.ConnectTest, echoData);
            // Success needs an exact echo of the ten sent bytes; resp.Value?.Data is null-safe, so
            // a failed or empty response reaches the else branches instead of throwing.
            if (IsEchoConfirmed(echoData, resp.Value?.Data))
            {
                echoOk = true;
                _eventBus.Publish(new ConnectionChangedEvent(true, portInfo));
                DialogService.Instance.ShowToast("연결 테스트 성공", ToastType.Success);
            }
            else if (resp.IsSuccess)
            {
                // A successful exchange whose data differs from the payload is published as not
                // connected with the NO_RESPONSE: prefix, the same as a missing reply.
                _eventBus.Publish(new ConnectionChangedEvent(false, $"NO_RESPONSE:{portInfo}"));
                DialogService.Instance.ShowToast("연결 테스트 잘못된 응답 (payload 불일치)", ToastType.Warning);
            }
            else
            {
                _eventBus.Publish(new ConnectionChangedEvent(false, $"NO_RESPONSE:{portInfo}"));
                DialogService.Instance.ShowToast($"연결 테스트 응답 없음: {resp.Error}", ToastType.Warning);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the echo exchange is caught here so the warmup check and gate
            // refresh below still run.
            _logService.Warn($"[FAIL] 연결 테스트 실패: {ex.Message}");
            _eventBus.Publish(new ConnectionChangedEvent(false, $"NO_RESPONSE:{portInfo}"));
            DialogService.Instance.ShowToast($"연결 테스트 실패: {ex.Message}", ToastType.Error);
        }
        _logService.Debug($"연결 테스트 echo: {(echoOk ? "성공" : "무응답")}");

        // The warmup runs whenever ConnectionService asks for it, whatever the echo result was.
        if (_connectionService.ShouldAttemptWarmupProbe)
        {
            await _messageService.WarmupFirmwareCacheAsync(_connectionService);
        }

        SettingsVm.RefreshColorModeGate();
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        // The gate is refreshed after disconnecting so it reflects the disconnected state.
        await _connectionService.DisconnectAsync();
        SettingsVm.RefreshColorModeGate();
    }

    // ─── 스케줄: 파일 종류 선택 ───
    public void SelectFileType(int fileType)
    {
        // Every branch edits the selected entry in place; a selection outside Entries does
        // nothing.
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0 || idx >= ScheduleVm.Entries.Count) return;
        var entry = ScheduleVm.Entries[idx];

        // Video keeps only the .ani path; cancelling the dialog leaves the entry unchanged.
        if (fileType == 3) // 동영상
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "ANI 파일 (*.ani)|*.ani", InitialDirectory = Helpers.AppPaths.VideoDir };
            if (dlg.ShowDialog() == true)
            {
                // FileName keeps the full path while Text shows only the file name.
                entry.FileName = dlg.FileName;
                entry.Text = System.IO.Path.GetFileName(dlg.FileName);
                entry.FileType = 3;
                entry.Enabled = true;
                ScheduleVm.Modified = true;
                ScheduleVm.RefreshPreview();
                _logService.Info($"항목 #{entry.Index} 동영상 선택: {System.IO.Path.GetFileName(dlg.FileName)}");
            }
        }
        else if (fileType == 0) // 고정이미지 — 파일에서 .dat/이미지 선택
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "표시 파일 (*.dat;*.bmp;*.png;*.jpg;*.jpeg)|*.dat;*.bmp;*.png;*.jpg;*.jpeg|DAT 파일 (*.dat)|*.dat|이미지 (*.bmp;*.png;*.jpg;*.jpeg)|*.bmp;*.png;*.jpg;*.jpeg|모든 파일 (*.*)|*.*",
                FilterIndex = 1,
                InitialDirectory = Helpers.AppPaths.ImageDir
            };
            // Cancelling changes nothing. A .dat is referenced as chosen; any other extension is
            // converted into a .dat in the image library at the current LED size.
            if (dlg.ShowDialog() == true)
            {
                var ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
                if (ext == ".dat")
                {
                    entry.FileName = dlg.FileName;
                }
                else
                {
                    // 이미지 → RGB888 변환
                    var ledW = _settingService.Current.DisplayColumnSize * 16;
                    var ledH = _settingService.Current.DisplayRowSize * 16;
                    // Null means the image could not be loaded or scaled; that case toasts and
                    // returns before the entry is touched.
                    var imageData = ImageToRgb888(dlg.FileName, ledW, ledH);
                    if (imageData != null)
                    {
                        // Index 1 is treated as 16-bit (2 bytes per pixel) and any other value as
                        // 256-color (1 byte), matching the labels and byte count below.
                        var colorDepthIdx = _settingService.Current.ImageColorDepthIndex;

                        // 16비트 ⇒ 보드 색상 모드 없거나 256색이면 경고(저장·목록 추가는 계속).
                        if (colorDepthIdx == 1 &&
                            DatFileService.ShouldWarnBoardColorDepth(
                                _connectionService.DetectedBoardColorToken))
                        {
                            // The warning does not stop anything; conversion, saving and the entry
                            // update still go ahead.
                            DialogService.Instance.ShowToast(
                                "이 보드는 256색 보드입니다. 16비트 이미지는 정상 표출되지 않을 수 있습니다.",
                                ToastType.Warning);
                        }

                        var rawFileName = System.IO.Path.GetFileName(dlg.FileName);
                        var imageDir = _datFileService.ImageDirectory;

                        // 기존 항목 파일이 이미지 라이브러리 안에 있으면 그 이름을 보존 대상으로 넘긴다.
                        string? preservedDatName = null;
                        if (!string.IsNullOrEmpty(entry.FileName))
                        {
                            var existingDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(entry.FileName));
                            // GetDirectoryName gives no trailing separator, so the library path is
                            // trimmed the same way before the case-insensitive compare; a file in
                            // a subfolder of the library does not match.
                            var libraryDir = System.IO.Path.GetFullPath(imageDir)
                                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                            if (string.Equals(existingDir, libraryDir, StringComparison.OrdinalIgnoreCase))
                                preservedDatName = entry.FileName; // 이미 이 스케줄이 지정한 라이브러리 .dat
                        }

                        // The predicate lets the namer test candidate names against files already
                        // in imageDir, and the entry index is passed too; the second value reports
                        // whether the name was shortened.
                        var (datFileName, wasShortened) = DatFileNamer.BuildFileName(
                            rawFileName,
                            preservedDatName,
                            candidate => System.IO.File.Exists(System.IO.Path.Combine(imageDir, candidate)),
                            entry.Index);

                        string datPath;
                        try
                        {
                            // Only I/O and access errors are caught, and on them the entry is left
                            // unchanged; other exceptions propagate to the caller.
                            datPath = _datFileService.SaveFromRgb888(imageData, datFileName, ledW, ledH, colorDepthIdx);
                        }
                        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                        {
                            DialogService.Instance.ShowToast($"이미지 저장에 실패했습니다: {ex.Message}", ToastType.Error);
                            _logService.Error($"이미지→DAT 저장 실패: {ex.Message}");
                            return;
                        }

                        entry.FileName = datPath;
                        // Logged size example at 128x32: 16-bit gives 128*32*2 = 8192 B, 256
                        // colors gives 4096 B.
                        var bpp = colorDepthIdx == 1 ? 2 : 1;
                        var depthLabel = colorDepthIdx == 1 ? "16비트" : "256색";
                        _logService.Info($"이미지→DAT 변환: {ledW * ledH * bpp}B ({depthLabel})");

                        // 파일명이 축약되었으면 성공 문구에 축약 고지를 덧붙인다.
                        DialogService.Instance.ShowToast(
                            $"{rawFileName} → {datFileName} 변환 완료 ({depthLabel})" +
                                (wasShortened ? " — 파일명이 길어 축약했습니다" : ""),
                            ToastType.Success);
                    }
                    else
                    {
                        DialogService.Instance.ShowToast($"이미지를 읽을 수 없습니다: {System.IO.Path.GetFileName(dlg.FileName)}", ToastType.Error);
                        _logService.Error("이미지 로드 실패");
                        return;
                    }
                }
                // Text is the name of the picked source, e.g. photo.png, even when FileName now
                // points at the generated .dat.
                entry.Text = System.IO.Path.GetFileName(dlg.FileName);
                entry.FileType = 0;
                entry.Enabled = true;
                ScheduleVm.Modified = true;
                ScheduleVm.RefreshPreview();
                _logService.Info($"항목 #{entry.Index} 이미지 선택: {System.IO.Path.GetFileName(dlg.FileName)}");
            }
        }
        else if (fileType == 1) // 정보문구 — marker만 등록, 데이터는 전송 시점에 고급설정 페이지 메시지에서 lookup
        {
            // The marker gets a fixed label in FileName and Text, page number 0 and cleared
            // Blocks, so SendSelectedAsync takes its file branch with this label rather than
            // sending old editor blocks.
            entry.FileName = "정보문구";
            entry.FileType = 1;
            entry.MarkerPageNumber = 0;
            entry.Blocks = System.Array.Empty<EditorTextBlock>();
            entry.Text = "정보문구";
            entry.Enabled = true;
            ScheduleVm.Modified = true;
            ScheduleVm.RefreshPreview();
            _logService.Info($"항목 #{entry.Index} 정보문구 marker 등록 (데이터는 전송 시점에 고급설정에서 lookup)");
        }
        else if (fileType == 2) // 페이지문구 — index ↔ pageNumber 1:1
        {
            int pageCount = SettingsVm.PageMsgCount;
            // 페이지 N번은 schedule N번째 항목에 묶임 (1-based)
            if (entry.Index > pageCount)
            {
                // E.g. with PageMsgCount 5, entries 1 to 5 may become page markers and entry 6 is
                // refused with no change.
                DialogService.Instance.ShowToast($"페이지 메시지는 {pageCount}개로 지정되어 있습니다. 항목 {pageCount}번까지만 페이지 메시지로 사용 가능합니다.", ToastType.Warning);
                _logService.Warn($"항목 #{entry.Index}: 페이지 메시지 한도 초과 (지정 {pageCount}개)");
                return;
            }
            entry.FileName = "페이지문구";
            entry.FileType = 2;
            entry.MarkerPageNumber = entry.Index;   // index == pageNumber
            entry.Blocks = System.Array.Empty<EditorTextBlock>();
            entry.Text = $"페이지 {entry.Index}번";
            entry.Enabled = true;
            ScheduleVm.Modified = true;
            ScheduleVm.RefreshPreview();
            _logService.Info($"항목 #{entry.Index} 페이지 {entry.MarkerPageNumber}번 marker 등록 (데이터는 전송 시점에 시뮬 탭에서 lookup)");
        }
        else
        {
            // Unknown values only log; the entry stays as it was.
            _logService.Warn($"SelectFileType: 알 수 없는 fileType={fileType}");
        }
    }

    // ─── 텍스트 편집기 열기 ───
    public void OpenNewTextEditor()
    {
        // Opens the text editor with one blank block and form values 0 and 3, whatever the
        // selected entry holds.
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0 || idx >= ScheduleVm.Entries.Count) return;
        var entry = ScheduleVm.Entries[idx];

        var ledW = _settingService.Current.DisplayColumnSize * 16;
        var ledH = _settingService.Current.DisplayRowSize * 16;
        var editor = new Views.TextEditorWindow(
            new[] { new EditorTextBlock() },
            bFormKind:                 0,
            bFormSize:                 3,
            ledWidth:                  ledW,
            ledHeight:                 ledH,
            settingService:            _settingService,
            boardColorToken:           _connectionService.DetectedBoardColorToken);
        // Font group 0 must have at least two slots: slot 0 feeds the Eng path and slot 1 the Kor
        // path.
        var fonts = SettingsVm.FontVm.Groups[0].Slots;
        editor.FontGroup1EngPath = fonts[0].FilePath;
        editor.FontGroup1KorPath = fonts[1].FilePath;
        if (editor.ShowDialog() == true)
        {
            // 빈 항목 재사용: 선택 항목이 콘텐츠 없으면 그 항목 사용, 있으면 첫 빈 항목 찾기 또는 추가
            var targetEntry = entry;
            // If the selected entry already has a file, the result goes to the first entry with no
            // file, or to a new entry appended with Index = Count + 1 (e.g. 20 entries gives Index
            // 21), and the selection moves there.
            if (!string.IsNullOrEmpty(entry.FileName))
            {
                var emptyEntry = ScheduleVm.Entries.FirstOrDefault(e => string.IsNullOrEmpty(e.FileName));
                if (emptyEntry != null)
                {
                    targetEntry = emptyEntry;
                }
                else
                {
                    targetEntry = new ScheduleEntryItem { Index = ScheduleVm.Entries.Count + 1 };
                    ScheduleVm.Entries.Add(targetEntry);
                }
                ScheduleVm.SelectedIndex = ScheduleVm.Entries.IndexOf(targetEntry);
            }
            targetEntry.Blocks = editor.ResultBlocks;
            targetEntry.BFormKind = editor.ResultBFormKind;
            targetEntry.BFormSize = editor.ResultBFormSize;
            targetEntry.FileType = 0;
            // Text follows the first block only when blocks came back; FileName changes only when
            // the editor produced a .dat path, otherwise the old one stays.
            if (editor.ResultBlocks is { Length: > 0 })
                targetEntry.Text = editor.ResultBlocks[0].Text;
            if (!string.IsNullOrEmpty(editor.ResultDatPath))
                targetEntry.FileName = editor.ResultDatPath;
            // Effect fields are copied only when the editor reports effect data; otherwise the
            // entry keeps its previous effects.
            if (editor.HasEffectData)
            {
                targetEntry.MainEnterEffect   = editor.ResultMainEnterEffect;
                targetEntry.MainEnterDirection = editor.ResultMainEnterDirection;
                targetEntry.MainExitEffect    = editor.ResultMainExitEffect;
                targetEntry.MainExitDirection = editor.ResultMainExitDirection;
                targetEntry.Speed             = editor.ResultSpeed;
                targetEntry.HoldTime          = editor.ResultHoldTime;
                targetEntry.SplitEnterEffect  = editor.ResultSplitEnterEffect;
                targetEntry.SplitEnterDirection = editor.ResultSplitEnterDirection;
                targetEntry.SplitExitEffect   = editor.ResultSplitExitEffect;
                targetEntry.SplitExitDirection = editor.ResultSplitExitDirection;
                targetEntry.SplitSpeed        = editor.ResultSplitSpeed;
                targetEntry.SplitHoldTime     = editor.ResultSplitHoldTime;
            }
            // Runs after the effect copy, so a multiplier above 1 overrides the main enter and
            // exit effects the editor returned.
            ApplyMultiplierEffect(targetEntry, editor.ResultHMultiplier, editor.ResultVMultiplier);
            targetEntry.Enabled = true;
            ScheduleVm.Modified = true;
            ScheduleVm.RefreshPreview();
            _logService.Info($"항목 #{targetEntry.Index} 콘텐츠 편집 완료: {targetEntry.FileDisplayName}");
        }
    }

    // ─── 우클릭 컨텍스트 메뉴 개별 다이얼로그 ───
    [RelayCommand]
    public void EditMainEnterEffect()
    {
        // The context-menu editors check only for no selection and assume SelectedIndex is
        // otherwise within Entries. Direction is reset to 0 because the direction list depends on
        // the chosen effect.
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0) return;
        var entry = ScheduleVm.Entries[idx];
        var dlg = new Views.ComboSelectDialog("메인화면효과", EditorData.EffectTypes, entry.MainEnterEffect);
        if (dlg.ShowDialog() == true) { entry.MainEnterEffect = dlg.SelectedIndex; entry.MainEnterDirection = 0; ScheduleVm.Modified = true; }
    }
    [RelayCommand]
    public void EditMainEnterDirection()
    {
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0) return;
        var entry = ScheduleVm.Entries[idx];
        // Options come from the current enter effect, so the stored direction index means
        // something only for that effect.
        var options = EditorData.GetDirectionsForEffect(entry.MainEnterEffect);
        var dlg = new Views.ComboSelectDialog("효과방향", options, entry.MainEnterDirection);
        if (dlg.ShowDialog() == true) { entry.MainEnterDirection = dlg.SelectedIndex; ScheduleVm.Modified = true; }
    }
    [RelayCommand]
    public void EditSpeed()
    {
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0) return;
        var entry = ScheduleVm.Entries[idx];
        // The dialog bounds keep speed within 0 to 255; hold time below is kept within 0 to 99
        // seconds.
        var dlg = new Views.NumberInputDialog("효과속도", entry.Speed, 0, 255);
        if (dlg.ShowDialog() == true) { entry.Speed = dlg.Value; ScheduleVm.Modified = true; }
    }
    [RelayCommand]
    public void EditHoldTime()
    {
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0) return;
        var entry = ScheduleVm.Entries[idx];
        var dlg = new Views.NumberInputDialog("유지시간(초)", entry.HoldTime, 0, 99);
        if (dlg.ShowDialog() == true) { entry.HoldTime = dlg.Value; ScheduleVm.Modified = true; }
    }
    [RelayCommand]
    public void EditSplitEnterEffect()
    {
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0) return;
        var entry = ScheduleVm.Entries[idx];
        // Prepending the "none" option shifts every effect one place down the list.
        var options = new[] { "사용안함" }.Concat(EditorData.EffectTypes).ToArray();
        // V2 sentinel(-1=사용안함)을 ComboSelectDialog의 첫 항목 인덱스(0)로 변환
        // "사용안함"이 인덱스 0이므로 -1 → 0으로 매핑
        int displayIndex = entry.SplitEnterEffect + 1;
        // E.g. stored effect 2 shows as list index 3 and choosing index 3 stores 2 again; Math.Max
        // sends any stored value below -1 to index 0.
        var dlg = new Views.ComboSelectDialog("분할화면효과", options, Math.Max(0, displayIndex));
        if (dlg.ShowDialog() == true)
        {
            // V2 sentinel 형식으로 복원: 0->-1, 1->0, 2->1, ...
            entry.SplitEnterEffect = dlg.SelectedIndex - 1;
            // Direction is reset because the new effect may offer a different direction list.
            entry.SplitEnterDirection = 0;
            ScheduleVm.Modified = true;
        }
    }
    [RelayCommand]
    public void EditSplitEnterDirection()
    {
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0) return;
        var entry = ScheduleVm.Entries[idx];
        // No direction can be picked while the split effect is off (negative).
        if (entry.SplitEnterEffect < 0) return;
        var options = EditorData.GetDirectionsForEffect(entry.SplitEnterEffect);
        var dlg = new Views.ComboSelectDialog("분할효과방향", options, entry.SplitEnterDirection);
        if (dlg.ShowDialog() == true) { entry.SplitEnterDirection = dlg.SelectedIndex; ScheduleVm.Modified = true; }
    }
    [RelayCommand]
    public void EditBgImageNo()
    {
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0) return;
        var entry = ScheduleVm.Entries[idx];
        // 22 options: index 0 is none and index n is background n, so the chosen index is stored
        // directly as BgImageNo (0 to 21).
        var options = new[] { "없음" }
            .Concat(Enumerable.Range(1, 21).Select(n => $"배경 {n}"))
            .ToArray();
        var dlg = new Views.ComboSelectDialog("배경이미지", options, entry.BgImageNo);
        if (dlg.ShowDialog() == true) { entry.BgImageNo = dlg.SelectedIndex; ScheduleVm.Modified = true; }
    }

    // ─── 스케줄: 현재 항목 수정 ───
    public void ModifyEntry()
    {
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0 || idx >= ScheduleVm.Entries.Count) return;
        var entry = ScheduleVm.Entries[idx];

        // Type 0 reopens the image editor on the same entry; types 1 to 3 re-run SelectFileType
        // for their type, and any other value is handled as type 1, turning the entry into an info
        // marker.
        switch (entry.FileType)
        {
            case 0:
                OpenImageEditor(inPlace: true);
                return;
            case 1:
                SelectFileType(1);
                return;
            case 2:
                SelectFileType(2);
                return;
            case 3:
                SelectFileType(3);
                return;
            default:
                SelectFileType(1);
                return;
        }
    }

    /// <summary>
    /// Edits the given entry, or the selected one when none is passed. Unlike OpenNewTextEditor,
    /// the result always lands on this entry and the editor starts from its blocks and form values.
    /// </summary>
    public void EditEntry(ScheduleEntryItem? entry = null)
    {
        if (entry == null)
        {
            var idx = ScheduleVm.SelectedIndex;
            if (idx < 0 || idx >= ScheduleVm.Entries.Count) return;
            entry = ScheduleVm.Entries[idx];
        }

        // Type 3: 동영상 — ANI 파일 경로만 등록 (편집 UI 없음)
        if (entry.FileType == 3)
        {
            SelectFileType(3);
            return;
        }

        var modLedW = _settingService.Current.DisplayColumnSize * 16;
        var modLedH = _settingService.Current.DisplayRowSize * 16;

        // An entry with no blocks opens with one blank block.
        var editor = new Views.TextEditorWindow(
            entry.Blocks is { Length: > 0 } existingBlocks ? existingBlocks : new[] { new EditorTextBlock() },
            bFormKind:       entry.BFormKind,
            bFormSize:       entry.BFormSize,
            ledWidth:        modLedW,
            ledHeight:       modLedH,
            settingService:  _settingService,
            boardColorToken: _connectionService.DetectedBoardColorToken);
        var fonts = SettingsVm.FontVm.Groups[0].Slots;
        editor.FontGroup1EngPath = fonts[0].FilePath;
        editor.FontGroup1KorPath = fonts[1].FilePath;

        // .dat 파일이 있으면 자동 로드 시도 (다이얼로그 표시 전에 호출)
        if (!string.IsNullOrEmpty(entry.FileName) && System.IO.File.Exists(entry.FileName))
        {
            // The path is set only when the file exists, so a stale FileName opens the editor
            // without loading anything.
            editor.AutoLoadDatPath = entry.FileName;
        }

        if (editor.ShowDialog() == true)
        {
            // Same copy rules as OpenNewTextEditor: Text and FileName change only when the editor
            // supplied them, effects only with HasEffectData; FileType is left as it was.
            entry.Blocks = editor.ResultBlocks;
            entry.BFormKind = editor.ResultBFormKind;
            entry.BFormSize = editor.ResultBFormSize;
            if (editor.ResultBlocks is { Length: > 0 })
                entry.Text = editor.ResultBlocks[0].Text;
            if (!string.IsNullOrEmpty(editor.ResultDatPath))
                entry.FileName = editor.ResultDatPath;

            if (editor.HasEffectData)
            {
                entry.MainEnterEffect = editor.ResultMainEnterEffect;
                entry.MainEnterDirection = editor.ResultMainEnterDirection;
                entry.MainExitEffect = editor.ResultMainExitEffect;
                entry.MainExitDirection = editor.ResultMainExitDirection;
                entry.Speed = editor.ResultSpeed;
                entry.HoldTime = editor.ResultHoldTime;
                entry.SplitEnterEffect = editor.ResultSplitEnterEffect;
                entry.SplitEnterDirection = editor.ResultSplitEnterDirection;
                entry.SplitExitEffect = editor.ResultSplitExitEffect;
                entry.SplitExitDirection = editor.ResultSplitExitDirection;
                entry.SplitSpeed = editor.ResultSplitSpeed;
                entry.SplitHoldTime = editor.ResultSplitHoldTime;
            }
            ApplyMultiplierEffect(entry, editor.ResultHMultiplier, editor.ResultVMultiplier);
            entry.Enabled = true;
            ScheduleVm.Modified = true;
            ScheduleVm.RefreshPreview();
        }
    }

    /// <summary>
    /// Horizontal wins when both multipliers exceed 1; with both at 1 or below, the entry's effects
    /// are left untouched.
    /// </summary>
    private static void ApplyMultiplierEffect(ScheduleEntryItem entry, int hMul, int vMul)
    {
        if (hMul > 1)  // H축 확대(홀수폭) — 좌우 이동
        {
            entry.MainEnterEffect = 1; entry.MainEnterDirection = 0;
            entry.MainExitEffect = 1; entry.MainExitDirection = 0;
        }
        else if (vMul > 1)  // V축 확대(홀수높이) — 상하 이동
        {
            entry.MainEnterEffect = 1; entry.MainEnterDirection = 2;
            entry.MainExitEffect = 1; entry.MainExitDirection = 2;
        }
    }

    // ─── 수동: 선택 항목 전송 ───
    [RelayCommand]
    private async Task SendSelectedAsync()
    {
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0 || idx >= ScheduleVm.Entries.Count) return;
        var entry = ScheduleVm.Entries[idx];

        // Nothing is sent when the entry has neither text nor a file name.
        if (string.IsNullOrEmpty(entry.Text) && string.IsNullOrEmpty(entry.FileName))
        {
            _logService.Warn("전송할 콘텐츠가 없습니다");
            return;
        }

        // 편집기 블록이 있으면 블록별 섹션으로 전송, 없으면 파일 블록 전송
        if (entry.Blocks?.Any(b => !string.IsNullOrEmpty(b.Text?.Trim())) == true)
        {
            // Whitespace-only blocks are skipped but si keeps counting, so section numbers follow
            // block positions. The summary divides by all blocks, e.g. 3 blocks with one blank and
            // two successes logs 2/3.
            int sent = 0;
            for (int si = 0; si < entry.Blocks.Length; si++)
            {
                var block = entry.Blocks[si];
                if (string.IsNullOrEmpty(block.Text?.Trim())) continue;

                _logService.Debug($"섹션{si} 블록값: Text=\"{block.Text}\", X={block.X}, Y={block.Y}");
                // The debug line reads payload bytes 6 to 10, so the built payload must be at
                // least 11 bytes long.
                var payload = MessagePayloadBuilder.Build(block.ToDisplayMessageSpec(si, true));
                _logService.Debug($"섹션{si} payload[6..10]: {payload[6]:X2} {payload[7]:X2} {payload[8]:X2} {payload[9]:X2} {payload[10]:X2}");
                // Each section is awaited before the next; a failed section is logged and the loop
                // goes on.
                var resp = await _messageService.SendHexAsync(HexCommand.DisplayMessage, payload);
                _logService.Info(resp.IsSuccess ? $"섹션{si} 전송 완료" : $"섹션{si} 전송 실패: {resp.Error}");
                if (resp.IsSuccess) sent++;
            }
            _logService.Info($"항목 #{entry.Index} 섹션 전송 완료 ({sent}/{entry.Blocks.Length})");
        }
        else if (!string.IsNullOrEmpty(entry.FileName))
        {
            var ledW = _settingService.Current.DisplayColumnSize * 16;
            var ledH = _settingService.Current.DisplayRowSize * 16;
            // SetDefaultSize gets the current LED size before LoadByName, as in LoadDatForPreview;
            // a null result sends nothing and logs nothing.
            _datFileService.SetDefaultSize(ledW, ledH);
            var blockResult = _datFileService.LoadByName(entry.FileName);
            if (blockResult != null)
            {
                var (w, h, data) = blockResult.Value;
                _logService.Info($"파일 블록 전송: {data.Length}B ({w}x{h})");
                // The selected index is passed along with the loaded width, height and bytes.
                await _blockTransferService.SendRawDataAsync(data, idx, w, h);
            }
        }
    }

    // ─── 미리보기용 DAT 파일 로드 ───
    public (int w, int h, byte[] data)? LoadDatForPreview(string fileName)
    {
        // Same SetDefaultSize-then-LoadByName order as the file branch of SendSelectedAsync;
        // returns null whenever LoadByName does.
        var ledW = _settingService.Current.DisplayColumnSize * 16;
        var ledH = _settingService.Current.DisplayRowSize * 16;
        _datFileService.SetDefaultSize(ledW, ledH);
        return _datFileService.LoadByName(fileName);
    }

    // ─── 이미지 에디터 열기 ───
    public void OpenImageEditor(bool inPlace = false)
    {
        // Unlike the schedule editors above, a missing selection is logged as a warning.
        var idx = ScheduleVm.SelectedIndex;
        if (idx < 0 || idx >= ScheduleVm.Entries.Count)
        {
            _logService.Warn("스케줄 항목을 먼저 선택하세요");
            return;
        }
        var entry = ScheduleVm.Entries[idx];

        var ledW = _settingService.Current.DisplayColumnSize * 16;
        var ledH = _settingService.Current.DisplayRowSize * 16;
        var editorWindow = new Views.ImageEditorWindow(_blockTransferService, _logService, ledW, ledH, _settingService, _connectionService.DetectedBoardColorToken);
        editorWindow.Owner = System.Windows.Application.Current.MainWindow;
        // The entry changes only when the editor returns true with a non-empty .dat path.
        if (editorWindow.ShowDialog() == true && !string.IsNullOrEmpty(editorWindow.ResultDatPath))
        {
            var targetEntry = entry;
            // Outside in-place mode, an entry that already has a file hands the result to the
            // first empty entry; if there is none, the selected entry is overwritten rather than a
            // new one appended.
            if (!inPlace && !string.IsNullOrEmpty(entry.FileName))
            {
                var emptyEntry = ScheduleVm.Entries.FirstOrDefault(e => string.IsNullOrEmpty(e.FileName));
                if (emptyEntry != null)
                {
                    targetEntry = emptyEntry;
                    ScheduleVm.SelectedIndex = ScheduleVm.Entries.IndexOf(targetEntry);
                }
            }
            targetEntry.FileName = editorWindow.ResultDatPath;
            targetEntry.Text = System.IO.Path.GetFileName(editorWindow.ResultDatPath);
            targetEntry.FileType = 0;
            targetEntry.Enabled = true;
            ScheduleVm.Modified = true;
            ScheduleVm.RefreshPreview();
            _logService.Info($"항목 #{targetEntry.Index} 이미지 편집 완료: {System.IO.Path.GetFileName(editorWindow.ResultDatPath)}");
        }
    }

    // ─── GIF 에디터 열기 ───
    public void OpenGifEditor()
    {
        // The GIF editor's result is not read, so this call never changes the schedule.
        var ledW = _settingService.Current.DisplayColumnSize * 16;
        var ledH = _settingService.Current.DisplayRowSize * 16;
        var gifWindow = new Views.GifEditorWindow(_logService, ledW, ledH);
        gifWindow.Owner = System.Windows.Application.Current.MainWindow;
        gifWindow.ShowDialog();
    }

    /// <summary>
    /// Returns width*height*3 RGB bytes in row order, or null on any exception. Width and height
    /// are scaled independently, so the aspect ratio is not kept.
    /// </summary>
    private static byte[]? ImageToRgb888(string imagePath, int ledW, int ledH)
    {
        try
        {
            var src = new System.Windows.Media.Imaging.BitmapImage(new Uri(imagePath));
            var scaled = new System.Windows.Media.Imaging.TransformedBitmap(src,
                new System.Windows.Media.ScaleTransform((double)ledW / src.PixelWidth, (double)ledH / src.PixelHeight));
            // Converting to Bgra32 gives a fixed 4-byte pixel layout whatever the source format
            // is.
            var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(scaled, System.Windows.Media.PixelFormats.Bgra32, null, 0);

            // E.g. 128x32: stride 512, pixels 16384 bytes, rgb 12288 bytes; alpha is dropped in
            // the loop.
            var stride = ledW * 4;
            var pixels = new byte[stride * ledH];
            converted.CopyPixels(pixels, stride, 0);

            var rgb = new byte[ledW * ledH * 3];
            for (int i = 0; i < ledW * ledH; i++)
            {
                rgb[i * 3] = pixels[i * 4 + 2];     // R (Bgra32 → BGRA, R is at +2)
                rgb[i * 3 + 1] = pixels[i * 4 + 1]; // G
                rgb[i * 3 + 2] = pixels[i * 4 + 0]; // B
            }
            return rgb;
        }
        catch { return null; }
    }

    // ─── 수동: LED ON/OFF ───
    [RelayCommand]
    private async Task LedOnAsync() => await _messageService.SendCommandWithFallbackAsync(_connectionService, "P3", "21", "1", null, default, "LED ON");

    /// <summary>
    /// Like LED ON above, these send fixed command strings through SendCommandWithFallbackAsync and
    /// discard the returned result.
    /// </summary>
    [RelayCommand]
    private async Task LedOffAsync() => await _messageService.SendCommandWithFallbackAsync(_connectionService, "P3", "21", "0", null, default, "LED OFF");

    // ─── H 명령 ───
    [RelayCommand]
    private async Task FillScreenAsync() => await _messageService.SendCommandWithFallbackAsync(_connectionService, "H6", "70", "0", null, default, "화면채우기");

    // ─── M 명령 ───
    [RelayCommand]
    private async Task RestartAsync()
    {
        // Tries the " 1" argument form first; only a successful exchange whose M3 reply is F with
        // data 1 triggers the single retry with an empty argument.
        var r = await _messageService.SendCommandWithFallbackAsync(
                    _connectionService, "M3", "41", " 1", "1", default, "컨트롤러재시작");

        // " 1" 인자가 거절(F1)되면 무인자("") 형태로 1회 재시도해 최종 판정한다.
        if (r.IsSuccess && IsSoftResetArgRejected(r.Value))
        {
            _logService.Debug("M3 ' 1' 인자 거절(F1) — 구펌 호환 무인자 형태로 1회 재시도");
            r = await _messageService.SendCommandWithFallbackAsync(
                _connectionService, "M3", "41", "", "1", default, "컨트롤러재시작");
        }

        // Checked again on the retry's reply: still rejected means both forms were refused. A
        // failed exchange shows no toast here.
        if (r.IsSuccess && IsSoftResetArgRejected(r.Value))
        {
            _logService.Warn("컨트롤러 재시작 거부(M3 F1) — 인자·무인자 형태 모두 거절");
            DialogService.Instance.ShowToast("컨트롤러가 재시작 명령을 거부했습니다 (M3 F1)", ToastType.Error);
            return;
        }

        if (r.IsSuccess)
        {
            DialogService.Instance.ShowToast("컨트롤러 재시작 명령 전송 완료", ToastType.Success);
        }
    }

    /// <summary>M3 응답이 결과 `F`, 데이터 `1`(인자 거절)인지 판정한다.</summary>
    internal static bool IsSoftResetArgRejected(DispatchedResponse? r)
        => r?.CategoryResponse?.Parsed is { MsgType: "M3", Result: "F" } parsed
        && parsed.Data == "1";

    /// <summary>M9(소프트 팩토리 초기화) 지원 여부. 먼저 펌웨어 캐시를 채운 뒤 판정한다.</summary>
    public async Task<bool> IsSoftFactoryResetSupportedAsync(CancellationToken ct = default)
    {
        await _messageService.EnsureFirmwareCacheForReadAsync(_connectionService, ct);
        return _messageService.ShouldUseM9Command(_connectionService);
    }

    /// <summary>초기화/팩토리 초기화 실행 — 메뉴/명령팔레트 공용 진입점.</summary>
    public Task<FactoryResetOutcome> ExecuteFactoryResetAsync(FactoryResetLevel level, CancellationToken ct = default)
        => _messageService.SendFactoryResetAsync(level, ct);

    // ─── Time/Date ───
    [RelayCommand]
    private async Task SyncTimeAsync()
    {
        // Arguments are yyMMdd, the weekday as one digit from DayOfWeek (Sunday 0 to Saturday 6),
        // then HHmmss, 13 characters in all; the tail form appends "0" for 14. Now is read once so
        // all parts agree.
        var now = DateTime.Now;
        var dayOfWeek = (int)now.DayOfWeek;
        var args = $"{now:yyMMdd}{dayOfWeek}{now:HHmmss}";
        var tail = args + "0";
        var r = await _messageService.SendCommandWithFallbackAsync(_connectionService, "K0", "30", args, tail, default, "시간동기화");
        if (r.IsSuccess)
        {
            DialogService.Instance.ShowToast("시간 동기화 완료", ToastType.Success);
        }
    }

    // ─── 로그/테스트 ───
    [RelayCommand]
    private async Task EchoTestAsync()
    {
        // Bypasses MessageService and the echo check used in ConnectAsync: a one-byte 0x00 payload
        // goes raw over the current transport and any non-empty reply counts as success.
        if (!_connectionService.IsConnected)
        {
            _logService.Warn("연결되지 않음 — 통신 설정에서 먼저 연결하세요");
            return;
        }
        var transport = _connectionService.GetCurrentTransport();
        var payload = PacketBuilder.BuildHex(
            0,
            HexCommand.ConnectTest,
            new byte[] { 0x00 });
        _logService.Info($"TX: {BitConverter.ToString(payload).Replace("-", " ")}");
        try
        {
            // Waits up to 3 seconds; other exceptions toast their message.
            var response = await transport.SendAndReceiveAsync(payload, TimeSpan.FromSeconds(3));
            if (response.Length == 0) throw new TimeoutException();   // 링크는 시간 초과를 빈 응답으로 알린다
            _logService.Info($"RX: {BitConverter.ToString(response).Replace("-", " ")}");
            DialogService.Instance.ShowToast("연결 테스트 성공", ToastType.Success);
        }
        catch (TimeoutException)
        {
            DialogService.Instance.ShowToast("연결 테스트 타임아웃", ToastType.Error);
        }
        catch (Exception ex)
        {
            DialogService.Instance.ShowToast($"연결 테스트 실패: {ex.Message}", ToastType.Error);
        }
    }

    [RelayCommand]
    private void ClearLog() => _logService.Clear();

    /// <summary>
    /// Goes through the generated setter, so the new state is also saved by OnIsLogExpandedChanged.
    /// </summary>
    [RelayCommand]
    private void ToggleLog() => IsLogExpanded = !IsLogExpanded;

    /// <summary>연결 테스트 echo 성공 판정: 응답 데이터가 보낸 페이로드와 같아야 한다.
    /// 무응답/길이 불일치/내용 불일치는 전부 실패다.</summary>
    internal static bool IsEchoConfirmed(byte[] sentPayload, byte[]? receivedData)
    {
        // Length is compared before the contents; an empty payload would match an empty reply.
        if (receivedData == null || receivedData.Length != sentPayload.Length)
        {
            return false;
        }

        return sentPayload.AsSpan().SequenceEqual(receivedData);
    }
}
