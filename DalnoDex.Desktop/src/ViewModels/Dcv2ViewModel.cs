/*
 * Holds the services, the bound observable state and the loading logic shared by the content
 * screen's commands. InitializeAsync loads the media list first and the schedule second. The order
 * matters because schedule entries take their names from Items, and the schedule load is skipped
 * once the support probe marks the board unsupported. The board address is read from settings on
 * every call. Every network command shares IsBusy as a single guard.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Dcv2;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// V11~V14 — "DCV2 콘텐츠" 화면의 ViewModel.
/// </summary>
public partial class Dcv2ViewModel : ObservableObject
{
    private readonly Dcv2ContentService _service;
    private readonly IDialogService _dialogService;
    private readonly LogService _logService;
    private readonly SettingService _settingService;
    private readonly MessageService _messageService;

    /// <summary>V4(콘텐츠 중지) 전송 데이터 — 공백 + "1".</summary>
    internal const string StopData = " 1";

    public ObservableCollection<Dcv2Item> Items { get; } = new();

    public ObservableCollection<Dcv2PlaylistItem> Playlist { get; } = new();

    [ObservableProperty] private Dcv2Item? _selectedItem;
    [ObservableProperty] private Dcv2PlaylistItem? _selectedPlaylistItem;
    [ObservableProperty] private string _selectedFilePath = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = string.Empty;
    /// <summary>"재생 중: ..." 안내 문구 — 중지되면 비운다.</summary>
    [ObservableProperty] private string _playingText = string.Empty;
    /// <summary>V15 저장소 여유 공간 — 화면 상단 요약 한 줄.</summary>
    [ObservableProperty] private string _storageText = string.Empty;
    /// <summary>이 전광판이 DCV2 를 지원하지 않음(F3)이면 false — 버튼을 비활성화한다.</summary>
    [ObservableProperty] private bool _isSupportedBoard = true;
    [SuppressMessage("CodeQuality", "IDE0051:사용되지 않는 개인 멤버 제거",
        Justification = "XAML 바인딩(Dcv2View.xaml)에서 참조됩니다.")]
    [ObservableProperty] private bool _isEmpty;

    public Dcv2ViewModel(
        Dcv2ContentService service,
        IDialogService dialogService,
        LogService logService,
        SettingService settingService,
        MessageService messageService)
    {
        _service = service;
        _dialogService = dialogService;
        _logService = logService;
        _settingService = settingService;
        _messageService = messageService;
        // The last chosen file path is restored from settings, with null shown as an empty box.
        SelectedFilePath = _settingService.Current.Dcv2LastFilePath ?? string.Empty;
    }

    public void SaveSettings()
    {
        // The with-expression copies the current settings record and changes only
        // Dcv2LastFilePath.
        _settingService.Update(s => s with { Dcv2LastFilePath = SelectedFilePath });
    }

    /// <summary>
    /// Host is read again on each access, so a changed address applies to the next call; a null
    /// address becomes empty.
    /// </summary>
    private string Host => _settingService.Current.TcpIp ?? string.Empty;

    public async Task InitializeAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The list must load before the schedule so that playlist entries can show item names
            // instead of raw ids.
            await LoadListCoreAsync().ConfigureAwait(true);
            await LoadScheduleCoreAsync().ConfigureAwait(true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        // Refresh reloads only the media list and stats; the playlist is left as edited.
        try { await LoadListCoreAsync().ConfigureAwait(true); }
        finally { IsBusy = false; }
    }

    private async Task LoadListCoreAsync()
    {
        StatusText = "전광판에서 목록을 읽는 중…";

        // The probe result has three states: true or false updates IsSupportedBoard, while null
        // leaves the previous value and still tries to read the list.
        var supported = await _service.ProbeSupportedAsync(Host).ConfigureAwait(true);
        if (supported is not null) IsSupportedBoard = supported.Value;
        if (supported == false)
        {
            StatusText = "지금 연결된 전광판은 이 기능을 지원하지 않습니다.";
            return;
        }

        var result = await _service.GetListAsync(Host).ConfigureAwait(true);
        if (!result.IsSuccess)
        {
            StatusText = result.Error ?? "목록을 가져오지 못했습니다.";
            return;
        }

        // Items is replaced only after a successful fetch, so a failure keeps the previous list on
        // screen.
        Items.Clear();
        foreach (var item in result.Value) Items.Add(item);
        IsEmpty = Items.Count == 0;
        StatusText = $"미디어 {Items.Count}개";

        var stats = await _service.GetStatsAsync(Host).ConfigureAwait(true);
        // A failed stats call clears StorageText rather than keeping an old figure.
        StorageText = stats.IsSuccess ? DescribeStorage(stats.Value) : string.Empty;
    }

    /// <summary>V12 — 전광판에 편성된 재생 목록을 읽어 Playlist 에 채운다.</summary>
    private async Task LoadScheduleCoreAsync()
    {
        // The flag comes from the probe in LoadListCoreAsync, which is why the list load runs
        // first.
        if (!IsSupportedBoard) return;
        var result = await _service.GetScheduleAsync(Host).ConfigureAwait(true);
        if (!result.IsSuccess)
        {
            // 편성(플레이리스트)이 비어 있거나 지원되지 않는 펌웨어여도 목록은 여전히 보여준다.
            _logService.Warn($"[편성] 조회 실패 — {result.Error}");
            return;
        }

        Playlist.Clear();
        foreach (var entry in result.Value.Items)
        {
            // 목록의 항목명으로 표시. 플레이리스트에만 있고 목록엔 없는 id 는 id 그대로 표시.
            var name = Items.FirstOrDefault(i => i.Id == entry.Id)?.Name ?? entry.Id;
            // Integer division drops the remainder, so 2500 ms shows as 2 s. A value of 500 ms
            // gives 0 and is raised to 1, so a resend passes TryParseDurationSeconds.
            var seconds = Math.Max(1, entry.DurationMs / 1000);
            Playlist.Add(new Dcv2PlaylistItem(entry.Id, name) { DurationText = seconds.ToString() });
        }
    }

    /// <summary>내장 메모리·SD카드 여유 공간을 한 줄로 요약한다.</summary>
    internal static string DescribeStorage(Dcv2Stats stats)
    {
        var parts = new List<string>();
        AppendStorage(parts, "내장 메모리", stats.RawAssets, stats.IsUnresolved("raw_assets"));
        AppendStorage(parts, "SD카드", stats.SdCard, stats.IsUnresolved("sdcard"));
        // With both parts present they are joined by " · "; with neither the result is empty.
        return parts.Count > 0 ? string.Join(" · ", parts) : string.Empty;
    }

    private static void AppendStorage(List<string> parts, string label, Dcv2StorageUsage? usage, bool unresolved)
    {
        if (usage is not null)
        {
            // Free space is converted from KB to MB with at most one decimal, so 1536 KB shows as
            // "1.5MB" and 2048 KB as "2MB".
            parts.Add($"{label} 여유 {usage.FreeKb / 1024d:0.#}MB");
            return;
        }
        // A missing usage that is not unresolved adds nothing, so that storage is left out of the
        // line.
        if (unresolved) parts.Add($"{label} 확인 중…");
    }
}
