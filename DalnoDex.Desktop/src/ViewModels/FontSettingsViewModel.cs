/*
 * Lets the user edit up to four font groups, each with English, Korean and user file slots, and
 * upload them from a settings window. FontSettingsViewModel builds the groups, fills group 1 with
 * standard files that exist on disk, and then overrides them from saved settings. A cascade rule
 * lets a group be enabled only while the one before it is enabled. Close saves the settings.
 * Upload reads each usable slot file, strips its header, extracts the font data and passes the
 * list to a progress window for session transfer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Services;
using Microsoft.Win32;
using System.IO;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.ViewModels;

public partial class FontSlot : ObservableObject
{
    /// <summary>
    /// Setting this raises a change for FileName too, through OnFilePathChanged, because FileName
    /// is computed from it.
    /// </summary>
    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private int _typeIndex;

    public string FileName => string.IsNullOrEmpty(FilePath) ? "" : System.IO.Path.GetFileName(FilePath);
    /// <summary>
    /// For every group this array ends with the opt-out choice ("사용안함"). Upload skips a slot whose
    /// TypeIndex points at that last entry.
    /// </summary>
    public string[] TypeOptions { get; }
    public string Label { get; }

    public FontSlot(string label, string[] typeOptions)
    {
        Label = label;
        TypeOptions = typeOptions;
    }

    /// <summary>
    /// FileName has no backing field, so bindings to it only refresh through this forwarded
    /// notification.
    /// </summary>
    partial void OnFilePathChanged(string value) => OnPropertyChanged(nameof(FileName));

    [RelayCommand]
    private void BrowseFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "폰트 파일 (*.fnt)|*.fnt|모든 파일 (*.*)|*.*",
            Title = $"{Label} 폰트 파일 선택",
            InitialDirectory = Helpers.AppPaths.FontDir
        };
        if (dialog.ShowDialog() == true)
        {
            // The path is kept even when the name has no size. The toast only warns, and
            // UploadFontAsync later drops such a slot from the transfer.
            FilePath = dialog.FileName;

            // 특수파일은 글자크기 정보 없음 → 경고 표시
            var (cw, ch) = DibdProtocol.Font.FontFileNameParser.ParseDimensions(FilePath);
            // ParseDimensions reports a missing WxH size in the file name as a zero width or
            // height.
            if (cw == 0 || ch == 0)
                DialogService.Instance.ShowToast(
                    $"'{Path.GetFileName(FilePath)}': 폰트 크기 정보 없음 — 표시되지 않습니다",
                    ToastType.Warning);
        }
    }
}

public partial class FontGroup : ObservableObject
{
    [ObservableProperty] private bool _isEnabled;
    /// <summary>
    /// Only the cascade in FontSettingsViewModel changes this after construction. It is separate
    /// from IsEnabled so a group can be locked while still showing its state.
    /// </summary>
    [ObservableProperty] private bool _isEditable = true;

    public int GroupNumber { get; }
    public string DisplayLabel { get; }

    private static readonly string[] EngOptions = { "영어", "사용안함" };
    private static readonly string[] KorOptions = { "한글조합형", "유니코드 한글", "유니코드 가나", "유니코드 한자", "유니코드 전체", "사용안함" };
    private static readonly string[] UserOptions = { "사용자폰트", "사용안함" };

    public FontSlot[] Slots { get; }

    public FontGroup(int groupNumber, string? displayLabel = null)
    {
        GroupNumber = groupNumber;
        // With no label given, group 3 is shown as "폰트그룹 3".
        DisplayLabel = displayLabel ?? $"폰트그룹 {groupNumber}";
        // Slot order is fixed: 0 English, 1 Korean, 2 user. Setting keys and ToSlotSpec use these
        // indexes.
        Slots = new[]
        {
            new FontSlot("영어", EngOptions),
            new FontSlot("한글", KorOptions),
            new FontSlot("사용자", UserOptions)
        };
    }
}

public partial class FontSettingsViewModel : ObservableObject
{
    private readonly MessageService _messageService;
    private readonly SettingService _settingService;
    private readonly LogService _logService;
    private readonly Services.Transfer.TransferSessionService _sessionService;

    public FontGroup[] Groups { get; }

    public event Action? CloseRequested;

    /// <summary>폰트 변경 시 MainWindow에 알림 (OSD 미리보기 갱신용)</summary>
    public Action? OnFontsChanged { get; set; }

    public FontSettingsViewModel(MessageService messageService, SettingService settingService, LogService logService, Services.Transfer.TransferSessionService sessionService)
    {
        _messageService = messageService;
        _settingService = settingService;
        _logService = logService;
        _sessionService = sessionService;

        // Group 1 is always enabled and locked. LoadSettings skips its IsEnabled key, so this
        // cannot be switched off.
        Groups = new[]
        {
            new FontGroup(1) { IsEnabled = true, IsEditable = false },
            new FontGroup(2),
            new FontGroup(3),
            new FontGroup(4)
        };

        // 표준 폰트 기본값 설정
        var fontDir = DalnoDex.Desktop.Helpers.AppPaths.FontDir;
        // These run before LoadSettings, so a saved path whose file still exists replaces the
        // standard one.
        SetDefaultFont(Groups[0].Slots[0], Path.Combine(fontDir, "ENG 08x16-DABIT(표준).fnt"));
        SetDefaultFont(Groups[0].Slots[1], Path.Combine(fontDir, "KOR 16x16-DABIT(표준).fnt"));
        SetDefaultFont(Groups[0].Slots[2], Path.Combine(fontDir, "USER 16x16-Special(표준).fnt"));

        // Only groups 2 and 3 drive the cascade, because each one gates the next group. The
        // cascade disables dependent groups but never enables them.
        Groups[1].PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FontGroup.IsEnabled)) ApplyGroupCascade(); };
        Groups[2].PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FontGroup.IsEnabled)) ApplyGroupCascade(); };
        ApplyGroupCascade();

        // Loading happens before the OnFontsChanged handlers below are attached, so restoring
        // settings does not fire preview refreshes.
        LoadSettings();

        foreach (var group in Groups)
        {
            group.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(FontGroup.IsEnabled))
                    OnFontsChanged?.Invoke();
            };

            foreach (var slot in group.Slots)
            {
                slot.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(FontSlot.FilePath) ||
                        e.PropertyName == nameof(FontSlot.TypeIndex))
                        OnFontsChanged?.Invoke();
                };
            }
        }
    }

    private void SetDefaultFont(FontSlot slot, string path)
    {
        _logService.Debug($"[FontDefault] path={path} exists={File.Exists(path)}");
        // A default is used only for an empty slot whose file exists. A missing file leaves the
        // slot empty.
        if (string.IsNullOrEmpty(slot.FilePath) && File.Exists(path))
            slot.FilePath = path;
    }

    public void LoadSettings()
    {
        for (int g = 0; g < Groups.Length; g++)
        {
            var group = Groups[g];
            int groupNum = g + 1;

            // Keys use a 1-based group number and a 0-based slot index, for example
            // Font_G2_S1_FilePath. bool.TryParse ignores case, so the lowercase values
            // SaveSettings writes read back correctly.
            if (g > 0 && bool.TryParse(_settingService.GetProperty($"Font_G{groupNum}_IsEnabled"), out bool enabled))
                group.IsEnabled = enabled;

            for (int s = 0; s < group.Slots.Length; s++)
            {
                var slot = group.Slots[s];

                var filePath = _settingService.GetProperty($"Font_G{groupNum}_S{s}_FilePath");
                // A saved path whose file has since been deleted is ignored, and the slot keeps
                // its default.
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    slot.FilePath = filePath;

                var typeIndex = _settingService.GetProperty($"Font_G{groupNum}_S{s}_TypeIndex");
                // Out-of-range or non-numeric indexes are ignored, so a setting of 7 on the
                // three-option English slot leaves TypeIndex unchanged.
                if (int.TryParse(typeIndex, out int ti) && ti >= 0 && ti < slot.TypeOptions.Length)
                    slot.TypeIndex = ti;
            }
        }

        // This runs again because the loaded IsEnabled values may break the chain, for example
        // group 3 saved as enabled while group 2 is disabled.
        ApplyGroupCascade();
    }

    public void SaveSettings()
    {
        for (int g = 0; g < Groups.Length; g++)
        {
            var group = Groups[g];
            int groupNum = g + 1;

            _settingService.SetProperty($"Font_G{groupNum}_IsEnabled", group.IsEnabled.ToString().ToLowerInvariant());

            for (int s = 0; s < group.Slots.Length; s++)
            {
                var slot = group.Slots[s];
                // Every slot is written, including those in disabled groups, so their paths
                // survive a later re-enable.
                _settingService.SetProperty($"Font_G{groupNum}_S{s}_FilePath",     slot.FilePath ?? "");
                _settingService.SetProperty($"Font_G{groupNum}_S{s}_TypeIndex",    slot.TypeIndex.ToString());
            }
        }
    }

    private void ApplyGroupCascade()
    {
        // Setting Groups[2].IsEnabled here raises its handler, which re-enters this method. The
        // second check below then disables group 4 in either pass.
        if (!Groups[1].IsEnabled)
        {
            Groups[2].IsEnabled = false;
            Groups[2].IsEditable = false;
        }
        else
        {
            Groups[2].IsEditable = true;
        }

        if (!Groups[2].IsEnabled)
        {
            Groups[3].IsEnabled = false;
            Groups[3].IsEditable = false;
        }
        else
        {
            Groups[3].IsEditable = true;
        }
    }

    /// <summary>활성화된 슬롯의 폰트 데이터 크기 합산 (바이트, 16바이트 헤더 제외)</summary>
    private long CalcFontSize()
    {
        long total = 0;
        foreach (var group in Groups)
        {
            if (!group.IsEnabled) continue;
            foreach (var slot in group.Slots)
            {
                if (!string.IsNullOrEmpty(slot.FilePath) && File.Exists(slot.FilePath))
                    total += Math.Max(0, new FileInfo(slot.FilePath).Length - DibdProtocol.Image.FntRenderer.HeaderLength);
            }
        }
        return total;
    }

    [RelayCommand]
    private void Close()
    {
        // Settings are saved before the preview refresh and close request, so handlers see the
        // stored state.
        SaveSettings();

        // 닫을 때도 OSD 미리보기 갱신
        OnFontsChanged?.Invoke();

        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private async Task UploadFontAsync()
    {
        // 1. 폰트 파일 읽기 + 추출
        var fontDataList = new List<(int groupNum, int slotIdx, byte[] data)>();

        var excluded = new List<string>();   // 크기 정보 없어 제외된 파일

        foreach (var group in Groups)
        {
            if (!group.IsEnabled) continue;
            for (int s = 0; s < group.Slots.Length; s++)
            {
                var slot = group.Slots[s];
                // A slot set to "not used" is skipped silently and is not counted in the excluded
                // list.
                if (slot.TypeIndex == slot.TypeOptions.Length - 1) continue;
                if (string.IsNullOrEmpty(slot.FilePath) || !File.Exists(slot.FilePath)) continue;

                // 파일명에서 글자크기 파싱. 크기 정보 없으면 전송 제외.
                var (cw, ch) = DibdProtocol.Font.FontFileNameParser.ParseDimensions(slot.FilePath);
                // These slots count as excluded and produce a toast. A file that is too short,
                // below, is only logged.
                if (cw == 0 || ch == 0)
                {
                    var fileName = Path.GetFileName(slot.FilePath);
                    excluded.Add(fileName);
                    _logService.Warn($"그룹{group.GroupNumber} 슬롯{s} [{fileName}]: 파일명에 크기 정보(WxH) 없음 → 전송 제외");
                    continue;
                }

                byte[] fileData;
                try
                {
                    fileData = File.ReadAllBytes(slot.FilePath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // 폰트 파일 읽기 실패 시 해당 슬롯만 전송에서 제외
                    var fileName = Path.GetFileName(slot.FilePath);
                    excluded.Add(fileName);
                    _logService.Warn($"그룹{group.GroupNumber} 슬롯{s} [{fileName}]: 파일 읽기 실패({ex.Message}) → 전송 제외");
                    continue;
                }

                // A file must hold more than the header. A file exactly HeaderLength bytes long
                // would leave an empty body.
                if (fileData.Length <= DibdProtocol.Image.FntRenderer.HeaderLength)
                {
                    _logService.Warn($"그룹{group.GroupNumber} 슬롯{s}: 파일이 너무 작음 ({fileData.Length}B)");
                    continue;
                }

                var body = new byte[fileData.Length - DibdProtocol.Image.FntRenderer.HeaderLength];
                Array.Copy(fileData, DibdProtocol.Image.FntRenderer.HeaderLength, body, 0, body.Length);

                // The bitmap size comes from the width and height parsed from the file name, not
                // from the file contents. The slot index and type index are passed with it to the
                // extractor.
                int bitmapSize = DibdProtocol.Font.FontFileNameParser.ComputeFontSize(cw, ch);
                var extracted = DibdProtocol.Font.FontDataExtractor.Extract(body, s, slot.TypeIndex, bitmapSize);
                fontDataList.Add((group.GroupNumber, s, extracted));
                _logService.Info($"그룹{group.GroupNumber} 슬롯{s}: {Path.GetFileName(slot.FilePath)} {fileData.Length}B -> 추출 {extracted.Length}B");
            }
        }

        if (fontDataList.Count == 0)
        {
            // An error toast appears only when slots were dropped. If nothing was configured at
            // all, the case is only logged.
            if (excluded.Count > 0)
                DialogService.Instance.ShowToast(
                    $"전송할 폰트 없음 — 표준 폰트(08x16, 16x16) 사용",
                    ToastType.Error);
            _logService.Warn("전송할 폰트 파일이 없습니다");
            return;
        }

        if (excluded.Count > 0)
            DialogService.Instance.ShowToast(
                $"{excluded.Count}개 슬롯 건너뜀 — 크기 정보 없는 폰트 (로그 확인)",
                ToastType.Warning);

        // CalcFontSize counts every existing file in enabled groups minus its header, including
        // slots excluded above. The result can therefore differ from the data actually sent.
        var fontSizeText = $"{CalcFontSize():N0} / 3,145,727 Byte";

        var win = new Views.TransferProgressWindow
        {
            Title = "폰트 전송",
            Owner = System.Windows.Application.Current.MainWindow
        };
        win.Show();

        // report and ct come from the progress window. The session upload receives the size text
        // so it can reuse it in later status lines.
        await win.RunAsync(async (report, ct) =>
        {
            report(0, $"폰트 전송 준비... ({fontSizeText})");
            return await UploadFontOverSessionAsync(fontDataList, report, ct, fontSizeText);
        });
    }

    /// <summary>groups × 슬롯 데이터 → FontGroupSpec 목록.</summary>
    private List<DibdProtocol.Font.FontGroupSpec> BuildGroupSpecs(
        List<(int groupNum, int slotIdx, byte[] data)> fontDataList)
    {
        // The result always has one entry per group, in group order, so disabled groups keep their
        // positions as placeholders.
        var specs = new List<DibdProtocol.Font.FontGroupSpec>(Groups.Length);
        for (int g = 0; g < Groups.Length; g++)
        {
            var group = Groups[g];
            int groupNum = g + 1;
            if (!group.IsEnabled)
            {
                specs.Add(new DibdProtocol.Font.FontGroupSpec(false, null, null, null));
                continue;
            }
            var s0 = ToSlotSpec(fontDataList, group, groupNum, 0);
            var s1 = ToSlotSpec(fontDataList, group, groupNum, 1);
            var s2 = ToSlotSpec(fontDataList, group, groupNum, 2);
            // An enabled group whose slots all produced no data is still sent with its flag false.
            bool any = s0 != null || s1 != null || s2 != null;
            specs.Add(new DibdProtocol.Font.FontGroupSpec(any, s0, s1, s2));
        }
        return specs;
    }

    /// <summary>슬롯 데이터 존재 시 FontSlotSpec 생성, 없으면 null. 글자크기(w,h)는 슬롯 파일명에서 파싱.</summary>
    private static DibdProtocol.Font.FontSlotSpec? ToSlotSpec(
        List<(int groupNum, int slotIdx, byte[] data)> fontDataList,
        FontGroup group, int groupNum, int slotIdx)
    {
        // When no entry matches, FirstOrDefault returns the default tuple, whose data is null.
        // That is the not-found test below.
        var found = fontDataList.FirstOrDefault(f => f.groupNum == groupNum && f.slotIdx == slotIdx);
        if (found.data == null) return null;
        var (w, h) = DibdProtocol.Font.FontFileNameParser.ParseDimensions(group.Slots[slotIdx].FilePath);
        // The size is parsed from the file name again instead of being carried in the list. The
        // length is that of the extracted data, not the file.
        return new DibdProtocol.Font.FontSlotSpec(group.Slots[slotIdx].TypeIndex, w, h, found.data.Length);
    }

    private static readonly int[] FontChunkRetryDelaysMs = { 500, 1000, 2000 };
    private static readonly Random _fontJitterRng = new();

    /// <summary>재시도 대기 ±50ms jitter — 지터 범위 [max(50,b-50), max(50,b+50)].</summary>
    private static int FontChunkRetryDelayWithJitter(int attemptIndex)
    {
        // Attempts past the table reuse its last entry. Attempt 0 waits 450–550 ms, and attempt 5
        // is clamped to the 2000 ms base, so it waits 1950–2050 ms.
        int baseDelay = FontChunkRetryDelaysMs[Math.Min(attemptIndex, FontChunkRetryDelaysMs.Length - 1)];
        // Random.Next has an exclusive upper bound, so 51 gives a jitter of -50 through +50.
        int jitter = _fontJitterRng.Next(-50, 51);
        return Math.Max(50, baseDelay + jitter);
    }

    /// <summary>TCP 경로 재연결 예산 안내 문구. UDP 경로는 빈 문자열.</summary>
    private static string BuildRecoveryStatusSuffix(DibdProtocol.Transport.TransportType connectType, int responseLatencyMs)
    {
        if (connectType != DibdProtocol.Transport.TransportType.Tcp) return "";
        // RTO 보강 공식 = 응답 대기 × 3시도 × 3단계 + 1초(전체 여유)
        var boostedRtoMs = responseLatencyMs * 3 * 3 + 1000;
        // A latency of 300 ms gives 300·9+1000 = 3700 ms, which rounds up to 4 seconds. A latency
        // of 0 or less still reports at least 1 second.
        var budgetSeconds = Math.Max(1, (int)Math.Ceiling(boostedRtoMs / 1000.0));
        return $" — TCP 재연결 포함 시 최대 약 {budgetSeconds}초";
    }
}
