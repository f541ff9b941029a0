/*
 * Drives the settings screen's display-signal features: a checkbox filter over the signal catalog,
 * favorites, timed auto-transfer, and sending the chosen signal to the controller. Filter
 * checkboxes call ApplySignalFilter, which turns the checked values into SignalFilter options and
 * rebuilds the bound SignalDisplayNames list from catalog indexes. The signal list, favorites and
 * filter choices are saved to and restored from the settings service. SendDisplaySignalAsync picks
 * the H2 string, legacy ASCII 52 or HEX 0x49 command from the board's firmware and the signal's
 * data. Auto-transfer reuses that send path on a DispatcherTimer, and transfer sessions can pause
 * and resume it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// 설정 ViewModel 클래스
/// SettingsUserControl이 바인딩되는 뷰모델입니다.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    public void StopAutoTransferForShutdown()
    {
        // With no Application the timer is stopped on the calling thread. Otherwise the stop runs
        // on the UI dispatcher that owns the DispatcherTimer. Unlike StopAutoTransfer, this keeps
        // the timer reference and shows no toast.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            _autoTransferTimer?.Stop();
            return;
        }

        dispatcher.Invoke(() => _autoTransferTimer?.Stop());
    }

    private void InitSignalFilter()
    {
        // Order matters here: rows, then checkboxes, then restore, then the initialized flag.
        // ApplySignalFilter returns early until _filterInitialized is true, so the single apply at
        // the end sees the restored checks.
        _filterRows = SignalFilter.BuildRows();
        foreach (SignalFilter.Field field in Enum.GetValues<SignalFilter.Field>())
        {
            ObservableCollection<FilterCheckItem> checks = ChecksOf(field);
            checks.Clear();
            foreach (int value in SignalFilter.AllValues(_filterRows, field))
                checks.Add(new FilterCheckItem(field, value, SignalFilter.Label(field, value), OnFilterCheckToggled));
        }

        // An axis is disabled when SignalFilter.IsDegenerate reports it for the current rows.
        FilterColorOrderEnabled = !SignalFilter.IsDegenerate(_filterRows, SignalFilter.Field.ColorOrder);
        FilterDriverIcEnabled = !SignalFilter.IsDegenerate(_filterRows, SignalFilter.Field.DriverIc);

        // Runs with _suppressFilterApply set, so restoring checks does not apply or save the
        // filter once per toggled box.
        RestoreSignalFilter();
        _filterInitialized = true;
        // persist is false because the state was just read from settings and does not need writing
        // back.
        ApplySignalFilter(persist: false);
    }

    private void OnFilterCheckToggled()
    {
        // Set only while RestoreSignalFilter runs, which keeps programmatic check changes from
        // triggering an apply and save.
        if (_suppressFilterApply)
            return;
        ApplySignalFilter(persist: true);
    }

    private SignalFilter.Options BuildFilterOptions()
    {
        // Each field's set holds the Value of every selected checkbox for that field. Fields with
        // nothing checked keep an empty set.
        var options = new SignalFilter.Options();
        foreach (SignalFilter.Field field in Enum.GetValues<SignalFilter.Field>())
        {
            HashSet<int> set = options.SetOf(field);
            foreach (FilterCheckItem item in ChecksOf(field))
            {
                if (item.IsSelected)
                    set.Add(item.Value);
            }
        }
        return options;
    }

    private void ApplySignalFilter(bool persist = true)
    {
        if (!_filterInitialized || _suppressFilterApply)
            return;

        var options = BuildFilterOptions();
        // The total count uses the unfiltered _filterRows, so the summary compares what is shown
        // against every visible catalog entry.
        IReadOnlyList<SignalFilter.Row> filtered = SignalFilter.ApplyRanked(_filterRows, options);

        // The selection is read before the bound list is cleared, then put back afterwards, so the
        // current signal survives the rebuild.
        int previousCatalogIndex = SelectedSignalIndex;
        SignalEntry[] all = DisplaySignalData.Signals;

        List<int> catalogIndexes = VisibleCatalogIndexes(filtered, all, previousCatalogIndex);
        SignalDisplayNames.Clear();
        foreach (int catalogIndex in catalogIndexes)
            SignalDisplayNames.Add(new SignalRow(catalogIndex, SignalLabel(all[catalogIndex])));

        IsSignalFilterActive = !options.IsEmpty;
        // Both counts go through VisibleCatalogIndexes, so dedupe and legacy rules are applied the
        // same way to each.
        UpdateFilterSummary(catalogIndexes.Count, VisibleCatalogIndexes(_filterRows, all, previousCatalogIndex).Count);
        // Counts only the rows in the visible list that IsRankHitAt marks as hits. The label stays
        // empty when the options carry no rank criteria.
        FilterRankSummary = SignalFilter.HasRankCriteria(options)
            ? $"IC 일치 {catalogIndexes.Count(i => IsRankHitAt(i, options))}종 위 · "
            : "";
        UpdateFilterCounts(options);

        // Reassigned only when it is a valid catalog index. A -1 selection is left as it is.
        if (previousCatalogIndex >= 0 && previousCatalogIndex < all.Length)
            SelectedSignalIndex = previousCatalogIndex;

        if (persist)
            SaveSignalFilter();
    }

    private void UpdateFilterCounts(SignalFilter.Options options)
    {
        foreach (SignalFilter.Field field in Enum.GetValues<SignalFilter.Field>())
        {
            ObservableCollection<FilterCheckItem> checks = ChecksOf(field);
            // With no selections every checkbox counts as having matches, so no option is greyed
            // out.
            if (options.IsEmpty)
            {
                foreach (FilterCheckItem item in checks)
                    item.HasMatches = true;
                continue;
            }

            // A value missing from the counts stays enabled. A value counted at zero is marked as
            // having no matches under the other active choices.
            IReadOnlyDictionary<int, int> under = SignalFilter.CountsUnder(_filterRows, field, options);
            foreach (FilterCheckItem item in checks)
                item.HasMatches = !under.TryGetValue(item.Value, out int n) || n > 0;
        }
    }

    /// <summary>
    /// Every field without an explicit arm falls through to the "drive" key.
    /// </summary>
    private static string KeyOf(SignalFilter.Field field) => field switch
    {
        SignalFilter.Field.Scan => "scan",
        SignalFilter.Field.DataLines => "data",
        SignalFilter.Field.Decoder => "decoder",
        SignalFilter.Field.ColorOrder => "color",
        SignalFilter.Field.DriverIc => "driver",
        SignalFilter.Field.PixelsPerLine => "pixels",
        SignalFilter.Field.ModuleType => "module",
        _ => "drive",
    };

    private void SaveSignalFilter()
    {
        foreach (SignalFilter.Field field in Enum.GetValues<SignalFilter.Field>())
        {
            // Each field is stored as a comma-separated list of selected integer values, for
            // example "1,4". If nothing is selected, an empty string is stored.
            IEnumerable<string> selected = ChecksOf(field).Where(i => i.IsSelected).Select(i => i.Value.ToString());
            _settingService.SetProperty(FilterKeyPrefix + KeyOf(field), string.Join(",", selected));
        }
        _settingService.SetProperty("signal_filter_legacy", ShowLegacyOnlySignals ? "1" : "0");
    }

    private void RestoreSignalFilter()
    {
        _suppressFilterApply = true;
        try
        {
            foreach (SignalFilter.Field field in Enum.GetValues<SignalFilter.Field>())
            {
                string? raw = _settingService.GetProperty(FilterKeyPrefix + KeyOf(field));
                // A missing or blank entry leaves that field's checkboxes as they were built.
                // Otherwise each box is checked exactly when its value is in the saved set.
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                HashSet<int> set = ParseFilterCsv(raw);
                foreach (FilterCheckItem item in ChecksOf(field))
                    item.IsSelected = set.Contains(item.Value);
            }
            ShowLegacyOnlySignals = _settingService.GetProperty("signal_filter_legacy") == "1";
            // The extra-axes panel opens on restore only if one of those axes has a saved
            // selection.
            FilterExtraAxesExpanded = ExtraAxes.Any(f => ChecksOf(f).Any(i => i.IsSelected));
        }
        finally
        {
            // Cleared in finally so a failed read does not leave filter application switched off
            // for good.
            _suppressFilterApply = false;
        }
    }

    internal static HashSet<int> ParseFilterCsv(string? raw)
    {
        var set = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(raw))
            return set;
        // Entries are trimmed, empties dropped, non-integers skipped and duplicates merged. For
        // example, " 3, x,5,,3" yields {3, 5}.
        foreach (string part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, out int v))
                set.Add(v);
        }
        return set;
    }

    private List<int> VisibleCatalogIndexes(
        IReadOnlyList<SignalFilter.Row> rows, SignalEntry[] all, int preferredCatalogIndex)
    {
        var list = new List<int>(rows.Count);
        foreach (SignalFilter.Row row in rows)
        {
            // Unclassified rows and rows whose catalog index falls outside the signal array never
            // enter the filtered list.
            if (row.IsUnclassified || row.CatalogIndex < 0 || row.CatalogIndex >= all.Length)
                continue;
            list.Add(row.CatalogIndex);
        }

        // 패턴명 모드는 같은 신호의 이름별 항목(이전·공용·레가시)이 같은 패턴명으로 합쳐져 묶임
        List<int> view = ShowSignalString ? DedupePatternRows(list, all, preferredCatalogIndex) : list;

        // Legacy-only entries come from the full row set, not the filtered rows. When shown, they
        // are appended after the filtered or deduped entries whatever the checkboxes say.
        if (ShowLegacyOnlySignals)
        {
            foreach (SignalFilter.Row row in _filterRows)
            {
                if (!(row.IsUnclassified && row.CatalogIndex >= 0 && row.CatalogIndex < all.Length))
                    continue;
                view.Add(row.CatalogIndex);
            }
        }

        return view;
    }

    private bool IsRankHitAt(int catalogIndex, SignalFilter.Options options)
    {
        // _filterRows is indexed by catalog index here. Out-of-range indexes count as no hit.
        if (catalogIndex < 0 || catalogIndex >= _filterRows.Count)
            return false;
        return SignalFilter.IsRankHit(_filterRows[catalogIndex], options);
    }

    private void UpdateFilterSummary(int shown, int total)
    {
        // For example, 12 visible of 40 gives "12/40종", while 40 of 40 gives "전체 40종".
        FilterSummary = shown >= total ? $"전체 {total}종" : $"{shown}/{total}종";
    }

    private void RefreshSignalRow(int catalogIndex, SignalEntry signal)
    {
        // Replaces only the first row with that catalog index, which updates its label in place.
        // Does nothing if the filter currently hides that signal.
        for (int i = 0; i < SignalDisplayNames.Count; i++)
        {
            if (SignalDisplayNames[i].CatalogIndex == catalogIndex)
            {
                SignalDisplayNames[i] = new SignalRow(catalogIndex, SignalLabel(signal));
                return;
            }
        }
    }

    /// <summary>
    /// 구버전(비표준 pattern) 표출신호 표시명.
    /// </summary>
    private static string UnclassifiedLabel(SignalEntry s)
    {
        // If the name cannot be parsed, only the legacy suffix is added. If it can, duty and data
        // lines are shown too; for example Duty 16 and DataLines 2 give "NAME  (1/16 · D2 · 구버전)".
        SignalFilter.NameHint? hint = SignalFilter.ParseName(s.Name);
        if (hint is not { } h)
            return s.Name + "  (구버전)";
        return $"{s.Name}  (1/{h.Duty} · D{h.DataLines} · 구버전)";
    }

    /// <summary>
    /// 표출신호명 목록을 표시명으로 채웁니다(필터 미적용 시 1차 표시).
    /// </summary>
    private void InitSignalDisplayNames()
    {
        // Lists every catalog entry in order with row index equal to catalog index, with no
        // filter, dedupe or legacy handling.
        SignalDisplayNames.Clear();
        SignalEntry[] signals = DisplaySignalData.Signals;
        for (int i = 0; i < signals.Length; i++)
            SignalDisplayNames.Add(new SignalRow(i, SignalLabel(signals[i])));
    }

    /// <summary>
    /// 문자열 표시 토글
    /// </summary>
    [RelayCommand]
    private void ToggleSignalLabel()
    {
        // The button text names the mode the next click switches to.
        ShowSignalString = !ShowSignalString;
        SignalLabelToggleText = ShowSignalString ? "이전 신호 보기" : "문자열 패턴 보기";
        // After filter setup the list is rebuilt through the filter, which dedupes in pattern-name
        // mode, without saving. Before setup the plain catalog list is used.
        if (_filterInitialized)
            ApplySignalFilter(persist: false);
        else
            InitSignalDisplayNames();
    }

    /// <summary>
    /// 즐겨찾기 목록을 파일에서 로드합니다.
    /// </summary>
    private void LoadFavorites()
    {
        string? favStr = _settingService.GetProperty("signal_favorites");
        if (string.IsNullOrEmpty(favStr))
            return;
        // Favorites are signal names stored comma-separated. Each piece is trimmed and empty
        // pieces are dropped.
        foreach (string name in favStr.Split(',', StringSplitOptions.RemoveEmptyEntries))
            _favorites.Add(name.Trim());
    }

    /// <summary>
    /// 즐겨찾기 목록을 파일에 저장합니다.
    /// </summary>
    private void SaveFavorites()
    {
        _settingService.SetProperty("signal_favorites", string.Join(",", _favorites));
    }

    /// <summary>
    /// 현재 표출신호를 즐겨찾기에 추가/해제
    /// </summary>
    [RelayCommand]
    private void ToggleFavorite()
    {
        if (SelectedSignalIndex < 0 || SelectedSignalIndex >= DisplaySignalData.Signals.Length)
            return;

        // Favorites are keyed by signal name, not by catalog index.
        string name = DisplaySignalData.Signals[SelectedSignalIndex].Name;
        SignalEntry s = DisplaySignalData.Signals[SelectedSignalIndex];
        if (_favorites.Contains(name))
        {
            _favorites.Remove(name);
            // The row is rebuilt so SignalLabel can reflect the new favorite state.
            RefreshSignalRow(SelectedSignalIndex, s);
            FavoriteButtonText = "★ 등록";
            _logService.Info($"즐겨찾기 해제: {name}");
        }
        else
        {
            _favorites.Add(name);
            RefreshSignalRow(SelectedSignalIndex, s);
            FavoriteButtonText = "★ 해제";
            _logService.Info($"즐겨찾기 추가: {name}");
        }
        // Saved after either branch, so every toggle is persisted right away.
        SaveFavorites();
    }

    /// <summary>
    /// 자동전송 토글
    /// </summary>
    [RelayCommand]
    private void ToggleAutoTransfer()
    {
        // The same command both starts and stops, depending on IsAutoTransferring.
        if (IsAutoTransferring)
        {
            StopAutoTransfer();
            return;
        }

        if (AutoTransferInterval <= 0)
        {
            // 간격이 0이면 전송 루프가 태스크를 점유해 UI가 멈추므로 시작을 막음
            DialogService.Instance.ShowToast("전송 간격을 1초 이상으로 설정하세요", ToastType.Warning);
            return;
        }

        // Only a negative index is rejected here. The send itself checks the upper bound again.
        if (SelectedSignalIndex < 0)
        {
            DialogService.Instance.ShowToast("표출신호를 먼저 선택하세요", ToastType.Warning);
            return;
        }

        // Transfer starts at the selected signal and walks forward through catalog indexes,
        // whatever the current filter shows.
        _autoTransferCurrentIndex = SelectedSignalIndex;
        IsAutoTransferring = true;
        AutoTransferButtonText = "중지";

        // The interval is AutoTransferInterval in seconds, and the guard above makes it at least
        // 1.
        _autoTransferTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(AutoTransferInterval)
        };
        _autoTransferTimer.Tick += OnAutoTransferTick;
        _autoTransferTimer.Start();

        // The first signal goes out at once. Each tick then sends the next one.
        SendCurrentAutoTransferSignal();
    }

    /// <summary>
    /// 자동전송 타이머 틱
    /// </summary>
    private void OnAutoTransferTick(object? sender, EventArgs e)
    {
        // For example, with 10 signals and a start at 7, signals 7, 8 and 9 are sent, and the tick
        // that reaches 10 stops the transfer.
        _autoTransferCurrentIndex++;
        if (_autoTransferCurrentIndex >= DisplaySignalData.Signals.Length)
        {
            StopAutoTransfer();
            return;
        }

        // SendDisplaySignalAsync reads SelectedSignalIndex, so the selection must be moved before
        // sending.
        SelectedSignalIndex = _autoTransferCurrentIndex;
        SendCurrentAutoTransferSignal();
    }

    /// <summary>
    /// 현재 자동전송 인덱스의 표출신호 전송
    /// </summary>
    private async void SendCurrentAutoTransferSignal()
    {
        // async void so timer and command handlers can fire the send without awaiting it. Logs a
        // 1-based position, such as "3/10".
        SignalEntry signal = DisplaySignalData.Signals[_autoTransferCurrentIndex];
        _logService.Debug($"자동전송 [{_autoTransferCurrentIndex + 1}/{DisplaySignalData.Signals.Length}]: {signal.Name}");
        await SendDisplaySignalAsync();
    }

    /// <summary>
    /// 자동전송을 중지합니다.
    /// </summary>
    private void StopAutoTransfer()
    {
        // The timer reference is dropped, so a later session resume has no timer to restart.
        _autoTransferTimer?.Stop();
        _autoTransferTimer = null;
        IsAutoTransferring = false;
        AutoTransferButtonText = "자동전송";
        DialogService.Instance.ShowToast("자동전송 중지", ToastType.Info);
    }

    private void PauseAutoTransferForSession()
    {
        // Like the shutdown stop, this runs directly without an Application or on the UI thread,
        // and otherwise hops to the dispatcher.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            PauseAutoTransferForSessionCore();
            return;
        }

        dispatcher.Invoke(PauseAutoTransferForSessionCore);
    }

    private void PauseAutoTransferForSessionCore()
    {
        // Without a running auto-transfer the paused flag stays false, so the matching resume does
        // nothing.
        if (_autoTransferTimer == null)
            return;

        _autoTransferTimer.Stop();
        _autoTransferPausedForSession = true;
        _logService.Debug("전송 세션 시작 — 표출신호 자동전송 일시정지");
    }

    private void ResumeAutoTransferAfterSession()
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            ResumeAutoTransferAfterSessionCore();
            return;
        }

        dispatcher.Invoke(ResumeAutoTransferAfterSessionCore);
    }

    private void ResumeAutoTransferAfterSessionCore()
    {
        // Only a pause made by PauseAutoTransferForSessionCore is resumed. The flag is cleared
        // even when the timer has since been stopped and nulled, in which case nothing restarts.
        if (!_autoTransferPausedForSession)
            return;
        _autoTransferPausedForSession = false;
        if (_autoTransferTimer == null)
            return;
        _autoTransferTimer.Start();
        _logService.Debug("전송 세션 종료 — 표출신호 자동전송 재개");
    }

    /// <summary>
    /// 표출신호 전송
    /// </summary>
    [RelayCommand]
    private async Task SendDisplaySignalAsync()
    {
        // Out-of-range selections, including -1, send nothing and show no toast.
        if (SelectedSignalIndex < 0 || SelectedSignalIndex >= DisplaySignalData.Signals.Length)
            return;

        SignalEntry signal = DisplaySignalData.Signals[SelectedSignalIndex];

        char colorAscii = DisplaySignalData.ColorOrderToAscii(ColorOrderIndex);
        char scanAscii = DisplaySignalData.ScanOrderToAscii(signal, ScanOrderIndex);

        // Signals with a minimum firmware are checked against the connected board before any
        // command goes out.
        if (signal.MinFirmware is { } minFw)
        {
            // 보드가 캐시돼 있지 않으면 fresh 검증 불가 → warmup으로 캐시를 채운 뒤 확인한다.
            if (await _messageService.WarmupFirmwareCacheAsync(_connectionService) == FirmwareWarmupOutcome.WireNotReached)
            {
                _logService.Warn($"표출신호 미전송 — 통신 연결 실패 ({signal.Name})");
                // 사유도 토스트에 함께 — 보드가 구형이라 미전송된 건지 통신 실패인지 구분되게
                DialogService.Instance.ShowToast(
                    "표출신호 전송 실패\n컨트롤러와 통신할 수 없습니다 — 케이블·전원·통신 속도를 확인하세요",
                    ToastType.Error);
                return;
            }

            FirmwareVersion? fw = _connectionService.DetectedFirmwareVersion;
            BoardModel? model = _connectionService.DetectedBoardModel;
            string? blocked;
            // Missing firmware or board info blocks the send. On 520/720 boards the firmware must
            // meet the minimum. Any other board number is rejected outright.
            if (fw is null || model is null)
                blocked = "펌웨어·보드 정보를 확인하지 못했습니다";
            else if (model.Number is 520 or 720
                ? !fw.MeetsMinimum(minFw)
                : false)
                blocked = $"펌웨어 {fw}는 이 표출신호를 지원하지 않습니다 ({minFw} 이상 필요)";
            else if (!(model.Number is 520 or 720))
                blocked = $"이 보드(DB{model.Number})는 이 표출신호를 지원하지 않습니다 (DB520·DB720 전용)";
            else
                blocked = null;

            if (blocked is not null)
            {
                _logService.Warn($"표출신호 미전송 — {blocked} ({signal.Name})");
                DialogService.Instance.ShowToast("표출신호를 보낼 수 없습니다\n" + blocked, ToastType.Warning);
                return;
            }
        }

        bool sendOk;

        // The string path is used in ASCII mode, for one specifically named signal, or when the
        // signal has no HEX data. Every other case goes to the HEX branch.
        if (IsAscii || signal.Name == "08D-P64D1S71" || signal.HexData.Length == 0)
        {
            // Stays false unless H2 succeeds, so a signal without a signal string, or one H2
            // rejects, falls through to the ASCII 52 send.
            sendOk = false;
            if (signal.SignalString is { } hexSignal)
            {
                string adjustedSignalString =
                    DisplaySignalData.ApplyColorOrder(hexSignal, ColorOrderIndex);
                if (ColorOrderIndex > 0)
                    _logService.Info(
                        $"표출신호 색상 순서 {DisplaySignalData.ColorOrderNames[ColorOrderIndex]} 적용 — {signal.SignalString} → {adjustedSignalString}");

                // The fail popup is off here; this method shows its own toasts by outcome.
                H2SendOutcome h2 = await TrySendH2SignalStringAsync(adjustedSignalString, "표출신호",
                    showFailPopup: false);
                switch (h2)
                {
                    case H2SendOutcome.Success:
                        sendOk = true;
                        break;
                    case H2SendOutcome.CommFailure:
                        // 통신 실패에 구 표출신호(0052)로 폴백하면 같은 wire로 또 실패하므로 중단
                        _logService.Warn($"표출신호 전송 실패 — 통신 연결 실패 ({signal.Name})");
                        _logService.Debug("  사유: H2 통신 실패로 구 표출신호(0052) 폴백 없이 중단 — 같은 wire로 재시도해도 결과 동일");
                        DialogService.Instance.ShowToast(
                            "표출신호 전송 실패\n컨트롤러와 통신할 수 없습니다 — 케이블·전원·통신 속도를 확인하세요",
                            ToastType.Error);
                        return;
                    case H2SendOutcome.Unsupported:
                        // 보드가 H2 미지원 → 구 표출신호(0052) 폴백
                        if (signal.AsciiCode.Length == 0)
                        {
                            _logService.Warn($"표출신호 미전송 — 보드가 H2 미지원 응답, 구 표출신호 폴백 없음 ({signal.Name})");
                            DialogService.Instance.ShowToast(
                                $"표출신호를 보낼 수 없습니다\n보드가 이 신호를 지원하지 않는다고 응답했습니다 ({signal.Name})",
                                ToastType.Warning);
                            return;
                        }
                        // The fallback only chooses which reason to log. Unknown firmware,
                        // firmware at or above MinH2Version, and older firmware each get their own
                        // message.
                        FirmwareVersion? fw = _connectionService.DetectedFirmwareVersion;
                        string reason = fw is null
                            ? "펌웨어 버전 미확인 — 구 표출신호(0052)로 전송"
                            : fw.MeetsMinimum(DibdProtocol.Model.FirmwareVersion.MinH2Version)
                                ? "H2 미지원 응답 — 구 표출신호(0052)로 전송"
                                : $"펌웨어 {fw} H2 미지원(구버전) — 구 표출신호(0052)로 전송";
                        _logService.Info($"{reason} ({signal.Name})");
                        break;
                }
            }

            if (!sendOk)
            {
                string ascii = signal.AsciiCode;
                // The parameter is AsciiCode without its first three characters, plus the color
                // and scan characters. A 7-character code thus gives a 6-character parameter.
                string param = ascii.Substring(3, ascii.Length - 3) + colorAscii + scanAscii;

                Result<AsciiParsedResponse> result = await _messageService.SendAsciiAsync(
                    "52", param, showFailPopup: true,
                    txLabel: $"표출신호({signal.Name})");
                sendOk = result.IsSuccess;
            }
        }
        else
        {
            // HEX 명령
            byte colorHex = DisplaySignalData.ColorOrderToHex(ColorOrderIndex);
            byte scanHex = DisplaySignalData.ScanOrderToHex(signal, ScanOrderIndex);

            // The 6-byte payload is the first four bytes of HexData followed by the color and scan
            // bytes. HexData needs at least four bytes or Array.Copy throws.
            byte[] data1 = new byte[6];
            Array.Copy(signal.HexData, 0, data1, 0, 4);
            data1[4] = colorHex;
            data1[5] = scanHex;

            _logService.Info($"TX: 표출신호 HEX 0x49 ({signal.Name}) color=0x{colorHex:X2} scan=0x{scanHex:X2}");

            sendOk = (await _messageService.SendHexAsync(HexCommand.JobThisProcess, data1)).IsSuccess;
        }

        if (sendOk)
        {
            // A note about the board rebooting is added to the success toast when the signal
            // string contains "I7W" or "I8W".
            string rebootNote = signal.SignalString is { } s && (s.Contains("I7W") || s.Contains("I8W"))
                ? "\n전광판이 스스로 재부팅한 뒤 적용됩니다"
                : "";
            DialogService.Instance.ShowToast($"표출신호 전송: {signal.Name}{rebootNote}", ToastType.Success);
        }
    }

    /// <summary>
    /// H2 전체 문자열 표출신호 전송 시도 (H2 미지원 펌웨어에선 건너뜀)
    /// </summary>
    private async Task<H2SendOutcome> TrySendH2SignalStringAsync(
        string signalString, string txLabel, bool showFailPopup = false)
    {
        // 연결 직후 캐시미스면 H2 미지원으로 오판할 수 있어 먼저 펌웨어 캐시를 채운다
        if (await _messageService.WarmupFirmwareCacheAsync(_connectionService) == FirmwareWarmupOutcome.WireNotReached)
            return H2SendOutcome.CommFailure;   // 펌웨어 미확인 — 통신 실패일 수도

        // Unknown firmware or firmware below MinH2Version is reported as Unsupported, which lets
        // the caller fall back to command 52.
        FirmwareVersion? fw = _connectionService.DetectedFirmwareVersion;
        if (fw == null || !fw.MeetsMinimum(DibdProtocol.Model.FirmwareVersion.MinH2Version))
            return H2SendOutcome.Unsupported;   // 구버전 — 구 표출신호(0052) 폴백

        Result<AsciiParsedResponse> result = await _messageService.SendAsciiAsync(
            "H2", signalString, txLabel: txLabel, showFailPopup: showFailPopup);
        if (!result.IsSuccess)
            return H2SendOutcome.CommFailure;

        AsciiParsedResponse? response = result.Value;
        // Success requires an H2-typed reply whose Result followed by Data starts with 'S' once
        // leading whitespace is trimmed. Any other reply counts as Unsupported.
        if (response != null && response.MsgType == "H2" && (response.Result + response.Data).TrimStart().StartsWith('S'))
            return H2SendOutcome.Success;

        return H2SendOutcome.Unsupported;
    }

    /// <summary>
    /// 사용자 정의 표출신호 전송 - H2(전체 문자열)만, 0052 폴백 없음
    /// </summary>
    /// <param name="signalCode">사용자가 입력한 전체 문자열 표출신호</param>
    public async Task<bool> SendCustomSignalAsync(string signalCode)
    {
        // A failing validation does not stop the send on its own. It only asks the user to
        // confirm.
        var (ok, warning) = H2PatternValidator.Validate(signalCode);
        if (!ok)
        {
            // 보드가 말없이 잘라 원치 않는 스킴이 표출될 수 있으니 표시 전에 사용자에게 확인
            bool proceed = await DialogService.Instance.ShowConfirmAsync(
                "표출신호 패턴 경고",
                $"패턴이 규칙을 벗어납니다: {warning}\n\n보드가 초과분을 조용히 잘라낼 수 있습니다. 그래도 전송할까요?",
                "확인", "취소", false, false);
            if (!proceed)
                return false;
        }

        // 연결 직후 펌웨어 캐시가 비어 있어도 최신 버전으로 H2 가능 여부를 판단
        await _messageService.WarmupFirmwareCacheAsync(_connectionService);

        // H2는 H2_MIN_VERSION 이상에서만 지원됨
        FirmwareVersion? h2Fw = _connectionService.DetectedFirmwareVersion;
        if (h2Fw == null || !h2Fw.MeetsMinimum(DibdProtocol.Model.FirmwareVersion.MinH2Version))
        {
            string why = h2Fw == null
                ? "펌웨어 버전을 확인하지 못했습니다(연결 상태를 확인하세요)."
                : $"펌웨어 {h2Fw}가 H2({DibdProtocol.Model.FirmwareVersion.MinH2Version}+)를 지원하지 않습니다.";
            DialogService.Instance.ShowToast($"표출신호 전송 실패: {why}", ToastType.Error);
            return false;
        }

        // The failure popup is on for custom sends. True is returned only for a confirmed H2
        // success, since there is no 52 fallback here.
        return await TrySendH2SignalStringAsync(signalCode, "표출신호(사용자 정의)", showFailPopup: true)
               == H2SendOutcome.Success;
    }

    /// <summary>
    /// 사용자 정의 표출신호 목록 조회
    /// </summary>
    public List<string> GetCustomSignals()
    {
        string? saved = _settingService.GetProperty("custom_signals");
        if (string.IsNullOrEmpty(saved))
            return new List<string>();
        // Custom signals are stored joined by '|' and split back on it, with empty pieces dropped.
        return saved.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// 사용자 정의 표출신호 목록 저장
    /// </summary>
    public void SaveCustomSignals(List<string> signals)
    {
        _settingService.SetProperty("custom_signals", string.Join("|", signals));
    }

    /// <summary>
    /// 정보창 텍스트 저장
    /// </summary>
    public void SetInfoTextProperty(string key, string value)
    {
        _settingService.SetProperty(key, value);
    }

    /// <summary>
    /// 정보창 텍스트 로드
    /// </summary>
    public string GetInfoTextProperty(string key, string defaultValue = "")
    {
        string? value = _settingService.GetProperty(key);
        // Both null and empty stored values return defaultValue.
        return string.IsNullOrEmpty(value) ? defaultValue : value;
    }
}
