/*
 * Holds the settings screen's bindable state using CommunityToolkit's ObservableProperty source
 * generation, which turns each marked field into a public property and runs the matching partial
 * On...Changed hook after the value changes. Most hooks save the new value as a string to
 * SettingService under a fixed key. While _isLoadingSettings is set they skip that write, so
 * applying stored values does not write them straight back. Display sizes are clamped to 1..99,
 * and selecting a signal rebuilds the scan-order list, memo, notice and favorite label from that
 * signal.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace DalnoDex.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly SettingService _settingService;
    private string _currentNum = "1";
    [ObservableProperty]
    private int _displayRows = 22;

    /// <summary>
    /// Clamps by reassigning the property, which re-enters this hook with the corrected value. For
    /// example, 0 sets DisplayRows to 1, the nested call passes the range checks and saves "1", and
    /// the outer call returns without saving again.
    /// </summary>
    partial void OnDisplayRowsChanged(int value)
    {
        if (value < 1) { DisplayRows = 1; return; }
        if (value > 99) { DisplayRows = 99; return; }
        if (_isLoadingSettings) return;
        _settingService.SetProperty("displayRowSize", value.ToString());
    }

    [ObservableProperty]
    private int _displayColumns = 64;

    /// <summary>
    /// Same clamp-then-save pattern as the row count: 150 becomes 99, and only the nested call
    /// writes "displayColumnSize".
    /// </summary>
    partial void OnDisplayColumnsChanged(int value)
    {
        if (value < 1) { DisplayColumns = 1; return; }
        if (value > 99) { DisplayColumns = 99; return; }
        if (_isLoadingSettings) return;
        _settingService.SetProperty("displayColumnSize", value.ToString());
    }

    [ObservableProperty]
    private int _selectedSignalIndex = 19;

    /// <summary>
    /// An index outside DisplaySignalData.Signals leaves every dependent property unchanged.
    /// Otherwise the scan-order choices are rebuilt from the signal's ScanOptions. A signal without
    /// options gets the single "138 IC" entry, and the selector is disabled.
    /// </summary>
    partial void OnSelectedSignalIndexChanged(int value)
    {
        if (value < 0 || value >= DisplaySignalData.Signals.Length) return;
        var selected = DisplaySignalData.Signals[value];
        ScanOrderItems.Clear();
        if (selected.ScanOptions != null)
        {
            foreach (var option in selected.ScanOptions)
                ScanOrderItems.Add(option);
            ScanOrderEnabled = true;
        }
        else
        {
            ScanOrderItems.Add("138 IC");
            ScanOrderEnabled = false;
        }
        // The rebuilt list can be shorter than the previous one, so the selection goes back to the
        // first entry.
        ScanOrderIndex = 0;

        // Memos are stored per signal under a key built from the signal's Name, so renaming a
        // signal detaches its saved memo.
        SignalMemo = _settingService.GetProperty($"signal_memo_{selected.Name}");
        SignalNotice = DalnoDex.Desktop.Services.DisplaySignalNotices.For(selected.Name) ?? "";
        // The button label reflects whether the selected name is already in _favorites.
        FavoriteButtonText = _favorites.Contains(selected.Name) ? "★ 해제" : "★ 등록";
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScanOrderItems))]
    [NotifyPropertyChangedFor(nameof(ScanOrderEnabled))]
    private int _scanOrderIndex = 0;

    /// <summary>
    /// Besides the interval itself, a change raises PropertyChanged for the four listed properties
    /// so bound views re-read them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAutoTransferring))]
    [NotifyPropertyChangedFor(nameof(AutoTransferButtonText))]
    [NotifyPropertyChangedFor(nameof(SignalMemo))]
    [NotifyPropertyChangedFor(nameof(SignalNotice))]
    private int _autoTransferInterval = 1;

    /// <summary>
    /// The interval is persisted as its decimal string under "autoTransferInterval".
    /// </summary>
    partial void OnAutoTransferIntervalChanged(int value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("autoTransferInterval", value.ToString());
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAutoTransferring))]
    [NotifyPropertyChangedFor(nameof(AutoTransferButtonText))]
    [NotifyPropertyChangedFor(nameof(SignalMemo))]
    [NotifyPropertyChangedFor(nameof(SignalNotice))]
    private string _autoTransferMode = "manual";

    /// <summary>
    /// Saves the per-page message count under "pageMsgCnt", and does so only outside settings
    /// loading.
    /// </summary>
    partial void OnPageMsgCountChanged(int value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("pageMsgCnt", value.ToString());
    }

    [ObservableProperty]
    private int _resetPageIndex = 0;

    partial void OnResetPageIndexChanged(int value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("resetPageIndex", value.ToString());
    }

    [ObservableProperty]
    private int _brightness = 10;

    [ObservableProperty]
    private int _backgroundImageNum = 0;

    partial void OnBackgroundImageNumChanged(int value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("backgroundImageNum", value.ToString());
    }

    [ObservableProperty]
    private int _fillColorIndex = 0;

    partial void OnFillColorIndexChanged(int value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("fillColorIndex", value.ToString());
    }

    [ObservableProperty]
    private int _sectionEffectIndex = 0;

    partial void OnSectionEffectIndexChanged(int value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("sectionEffectIndex", value.ToString());
    }

    // 전광판 컬러 설정.
    [ObservableProperty]
    private int _boardColorModeIndex = 1;

    // 사용자 변경이 아닌 조회 결과 반영 시 자동 전송(OnBoardColorModeIndexChanged 훅)을 막는다.
    private bool _suppressColorModeAutoSend;

    /// <summary>
    /// ShouldAutoSendColorMode decides, from the new value and _suppressColorModeAutoSend, whether
    /// this change should reach the board. Callers that apply a value read back from the board set
    /// the flag first so the value is not sent back.
    /// </summary>
    partial void OnBoardColorModeIndexChanged(int value)
    {
        if (!ShouldAutoSendColorMode(value, _suppressColorModeAutoSend)) return;
        // 선택 즉시 해당 모드를 전광판에 전송한다.
        SendColorModeCommand.Execute(null);
    }

    [ObservableProperty]
    private string _r2UnlockKey = "YOUR_R2_UNLOCK_KEY";

    /// <summary>
    /// The key text is saved as entered, with no trimming or validation here.
    /// </summary>
    partial void OnR2UnlockKeyChanged(string value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("r2UnlockKey", value);
    }

    [ObservableProperty]
    private string _apiKey = "";

    partial void OnApiKeyChanged(string value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("apiKey", value);
    }

    [ObservableProperty]
    private string _screenWidth = "144";

    [ObservableProperty]
    private string _screenHeight = "48";

    [ObservableProperty]
    private string _firmwarePath = "";

    [ObservableProperty]
    private string _uploadProgress = "";

    [ObservableProperty]
    private int _uploadProgressValue;

    [ObservableProperty]
    private string _uploadStatus = "";

    [ObservableProperty]
    private bool _isUploading;

    [ObservableProperty]
    private bool _uploadButtonEnabled = true;

    [ObservableProperty]
    private string _firmwareMsg = "";

    [ObservableProperty]
    private string _firmwareVersion = "";

    [ObservableProperty]
    private string _firmwareDate = "";

    [ObservableProperty]
    private string _deviceInfo = "";

    [ObservableProperty]
    private bool _showSignalString = false;

    [ObservableProperty]
    private string _signalLabelToggleText = "▼ 위성 문자열 표시";

    [ObservableProperty]
    private string _filterSummary = "전체 신호가 표시 중입니다.";

    [ObservableProperty]
    private bool _isSignalFilterActive;

    [ObservableProperty]
    private string _filterRankSummary = "지역 대표 순위는 전국을 포함한 실제 순위입니다.";

    [ObservableProperty]
    private bool _showLegacyOnlySignals;

    /// <summary>
    /// Toggling legacy-only signals reapplies the filter at once and persists the choice through
    /// ApplySignalFilter's persist argument.
    /// </summary>
    partial void OnShowLegacyOnlySignalsChanged(bool value)
        => ApplySignalFilter(persist: true);

    [ObservableProperty]
    private bool _filterExtraAxesExpanded;

    [ObservableProperty]
    private bool _filterColorOrderEnabled;

    [ObservableProperty]
    private bool _filterDriverIcEnabled;

    [ObservableProperty]
    private string _fontSizeName = "";

    [ObservableProperty]
    private string _fontTabName = "";

    [ObservableProperty]
    private string _signalMemo = "";

    [ObservableProperty]
    private string _signalNotice = "";

    [ObservableProperty]
    private string _favoriteButtonText = "★ 등록";

    [ObservableProperty]
    private bool _isAuthenticated;
}
