/*
 * Backs the schedule editor. It keeps an ordered list of ScheduleEntryItem rows, loads and saves
 * them as .pla or .bgp files through ScheduleFileService, and edits the list with add,
 * clear/remove, move and duplicate commands. It also sends the list to the board through
 * ScheduleTransferService after save prompts and pre-checks. Entries, SelectedIndex, FilePath and
 * Modified are the shared state every command reads or updates. Each row's Index is kept equal to
 * its 1-based position. Successful loads and saves record LastSchedulePath so
 * TryRestoreLastSchedule can reopen it at startup.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.Services;
using DibdProtocol.Model;
using DibdProtocol.Transport;
using Microsoft.Win32;

namespace DalnoDex.Desktop.ViewModels;

public partial class ScheduleViewModel : ObservableObject
{
    private readonly MessageService _messageService;
    private readonly LogService _logService;
    private readonly BlockTransferService _blockTransferService;
    /// <summary>
    /// Validates files and sizes, performs the transfer, and exposes LastFailureReason after a
    /// failed send.
    /// </summary>
    private readonly ScheduleTransferService _transferService;
    private readonly SettingService _settingService;
    private readonly ScheduleFileService _fileService;
    private readonly Dcv2ContentService _dcv2Service;

    /// <summary>
    /// -1 means no selection; every command that reads Entries[SelectedIndex] range-checks it
    /// first. ResetToNew sets it to 0 from the constructor onward.
    /// </summary>
    [ObservableProperty] private int _selectedIndex = -1;

    /// <summary>
    /// Empty means the list has never been saved: TrySaveFile then falls back to Save As, and
    /// SendAllAsync demands a save first.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileDisplayName))]
    private string _filePath = "";

    /// <summary>
    /// Set by each list edit and cleared by reset, load and successful save; it drives the save
    /// prompts and the " *" suffix.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileDisplayName))]
    private bool _modified;

    /// <summary>
    /// Each item's Index is its 1-based position; DoSave writes it 0-based.
    /// </summary>
    public ObservableCollection<ScheduleEntryItem> Entries { get; } = [];

    /// <summary>
    /// Raising SelectedIndex without changing it makes bindings on the selection re-read the
    /// selected item, for example after RemoveEntry clears a row in place.
    /// </summary>
    public void RefreshPreview()
        => OnPropertyChanged(nameof(SelectedIndex));

    public ScheduleViewModel(
        MessageService messageService,
        LogService logService,
        BlockTransferService blockTransferService,
        ScheduleTransferService transferService,
        SettingService settingService,
        ScheduleFileService fileService,
        Dcv2ContentService dcv2Service)
    {
        _messageService = messageService;
        _logService = logService;
        _blockTransferService = blockTransferService;
        _transferService = transferService;
        _settingService = settingService;
        _fileService = fileService;
        _dcv2Service = dcv2Service;

        // Starts with one blank, selected, unsaved row, so the list is never empty.
        ResetToNew();
    }

    /// <summary>앱 시작 시 마지막 열기/저장 경로 복원. 파일 없으면 패스.</summary>
    public void TryRestoreLastSchedule()
    {
        var last = _settingService.Current.LastSchedulePath;
        // No stored path means nothing to restore; a stale path is only logged at debug level.
        if (string.IsNullOrEmpty(last)) return;
        if (!File.Exists(last))
        {
            _logService.Debug($"마지막 표시목록 파일 없음 — 복원 건너뜀: {last}");
            return;
        }
        // LoadFromPath already logs failures, so only success shows a toast here.
        if (LoadFromPath(last))
        {
            DialogService.Instance.ShowToast($"마지막 표시목록 복원: {Path.GetFileName(last)}", ToastType.Info);
        }
    }

    private void ResetToNew()
    {
        // Used for new, close and construction: one row with Index 1, selection 0, no path,
        // unmodified.
        Entries.Clear();
        Entries.Add(new ScheduleEntryItem { Index = 1 });
        SelectedIndex = 0;
        FilePath = "";
        Modified = false;
    }

    public string FileDisplayName
    {
        get
        {
            // An unsaved list shows nothing; a modified "list.pla" shows "list.pla *".
            if (string.IsNullOrEmpty(FilePath)) return "";
            var name = Path.GetFileName(FilePath);
            return Modified ? name + " *" : name;
        }
    }

    [RelayCommand]
    private async Task NewFileAsync()
    {
        // Cancel aborts; Yes saves and aborts if the save fails or Save As is cancelled; No
        // discards the changes.
        if (Modified)
        {
            var confirm = await DialogService.Instance.ShowSaveConfirmAsync("저장 확인", "변경사항을 저장하시겠습니까?");
            if (confirm == ConfirmResult.Cancel) return;
            if (confirm == ConfirmResult.Yes && !TrySaveFile()) return;
        }
        ResetToNew();
    }

    [RelayCommand]
    private async Task OpenFileAsync()
    {
        if (Modified)
        {
            var confirm = await DialogService.Instance.ShowSaveConfirmAsync("저장 확인", "변경사항을 저장하시겠습니까?");
            if (confirm == ConfirmResult.Cancel) return;
            if (confirm == ConfirmResult.Yes && !TrySaveFile()) return;
        }

        // Opening accepts both formats, unlike the save dialog, which makes the user pick one.
        var dlg = new OpenFileDialog
        {
            Filter = "스케줄 파일 (*.pla;*.bgp)|*.pla;*.bgp|모든 파일 (*.*)|*.*",
            InitialDirectory = AppPaths.PlaylistDir
        };
        if (dlg.ShowDialog() != true) return;
        // If _fileService.Load throws, nothing has been cleared, so the current list, path and
        // flag stay as they were.
        if (!LoadFromPath(dlg.FileName))
        {
            DialogService.Instance.ShowToast("파일 열기 실패 — 로그를 확인하세요", ToastType.Error);
        }
    }

    private bool LoadFromPath(string path)
    {
        try
        {
            var entries = _fileService.Load(path);
            Entries.Clear();
            var idx = 1;
            foreach (var e in entries)
            {
                // Empty disabled slots are dropped, and the kept rows are renumbered
                // consecutively: slots returned as the 1st, 4th and 5th become Index 1, 2, 3.
                if (!e.Enabled && string.IsNullOrEmpty(e.FileName) && string.IsNullOrEmpty(e.TextContent))
                    continue; // skip unused slots

                var text = e.TextContent;
                // Rows with a file but no text show the bare file name; DoSave later writes that
                // name back as TextContent.
                if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(e.FileName))
                {
                    text = Path.GetFileName(e.FileName); // 목록 표시용 기본 이름
                }

                // Speed and HoldTime are stored as indexes into the EditorData option tables, so
                // protocol values are mapped to the nearest option. Missing Blocks become one
                // block holding the display text.
                Entries.Add(new ScheduleEntryItem
                {
                    Index = idx++,
                    Enabled = e.Enabled,
                    Text = text,
                    FileName = e.FileName ?? "",
                    FileType = e.FileType,
                    MarkerPageNumber = e.MarkerPageNumber,
                    MainEnterEffect = e.Effect,
                    MainEnterDirection = e.EffectDirection,
                    MainExitEffect = e.MainExitEffect,
                    MainExitDirection = e.MainExitDirection,
                    SplitEnterEffect = e.SplitEnterEffect,
                    SplitEnterDirection = e.SplitEnterDirection,
                    SplitExitEffect = e.SplitExitEffect,
                    SplitExitDirection = e.SplitExitDirection,
                    Speed = FindClosestSpeedIndex(e.EffectSpeed),
                    HoldTime = FindClosestHoldIndex(e.HoldTime),
                    Blocks = e.Blocks ?? [new EditorTextBlock { Text = text }],
                    BFormKind = e.BFormKind,
                    BFormSize = e.BFormSize,
                    BgImageNo = e.BackgroundImage
                });
            }
            // A file with only empty slots still leaves one row, keeping SelectedIndex 0 valid.
            if (Entries.Count == 0)
                Entries.Add(new ScheduleEntryItem { Index = 1 });

            SelectedIndex = 0;
            FilePath = path;
            Modified = false;
            // Remembered so the next start can reopen this file.
            _settingService.Update(s => s with { LastSchedulePath = path });
            _logService.Info("파일 열기 완료: " + path);
            return true;
        }
        catch (Exception ex)
        {
            _logService.Error("파일 열기 실패: " + ex.Message);
            return false;
        }
    }

    [RelayCommand]
    private void SaveFile()
    {
        // The bool result is only needed by the prompt paths; the command ignores it.
        TrySaveFile();
    }

    [RelayCommand]
    private void SaveFileAs()
    {
        TrySaveFileAs();
    }

    /// <summary>저장(.pla 또는 .bgp 파일 — 파일명으로 모드 결정). 경로 없으면 다른 이름으로 저장. 성공 시 true.</summary>
    private bool TrySaveFile()
    {
        // An unsaved list goes through the dialog, so a cancel there also returns false.
        if (string.IsNullOrEmpty(FilePath))
        {
            return TrySaveFileAs();
        }
        return DoSave(FilePath);
    }

    /// <summary>다른 이름으로 저장 대화. 성공 시 true, 취소 또는 실패 시 false.</summary>
    private bool TrySaveFileAs()
    {
        var dlg = new SaveFileDialog
        {
            Filter = "스케줄 파일 (*.pla)|*.pla|배경 파일 (*.bgp)|*.bgp",
            FileName = Path.GetFileName(FilePath),
            InitialDirectory = AppPaths.PlaylistDir
        };
        // The short-circuit skips saving when the dialog is cancelled.
        return dlg.ShowDialog() == true && DoSave(dlg.FileName);
    }

    private bool DoSave(string path)
    {
        try
        {
            // Index goes back to 0-based. Speed and HoldTime indexes are clamped, so an
            // out-of-range value such as -1 saves option 0 instead of throwing. DivisionKind and
            // BFormKind both take BFormKind.
            var entries = Entries.Select(e => new ScheduleFileEntry
            {
                Index = e.Index - 1,
                Enabled = e.Enabled,
                TextContent = e.Text,
                Effect = e.MainEnterEffect,
                EffectDirection = e.MainEnterDirection,
                MainExitEffect = e.MainExitEffect,
                MainExitDirection = e.MainExitDirection,
                SplitEnterEffect = e.SplitEnterEffect,
                SplitEnterDirection = e.SplitEnterDirection,
                SplitExitEffect = e.SplitExitEffect,
                SplitExitDirection = e.SplitExitDirection,
                EffectSpeed = EditorData.SpeedOptions[Math.Clamp(e.Speed, 0, EditorData.SpeedOptions.Length - 1)].ProtocolValue,
                HoldTime = EditorData.HoldTimeOptions[Math.Clamp(e.HoldTime, 0, EditorData.HoldTimeOptions.Length - 1)].ProtocolValue,
                FileName = e.FileName,
                FileType = e.FileType,
                MarkerPageNumber = e.MarkerPageNumber,
                Blocks = e.Blocks,
                DivisionKind = e.BFormKind,
                BFormKind = e.BFormKind,
                BFormSize = e.BFormSize,
                BackgroundImage = e.BgImageNo
            }).ToList();
            // The extension alone picks background mode, so the format follows the filter the user
            // chose in Save As.
            bool isBackground = path.EndsWith(".bgp", StringComparison.OrdinalIgnoreCase);
            _fileService.Save(path, entries, isBackground);
            // Path, flag and setting change only after Save returns; on an exception they stay as
            // before and the user gets a toast.
            FilePath = path;
            Modified = false;
            _settingService.Update(s => s with { LastSchedulePath = path });
            _logService.Info("파일 저장 완료: " + path);
            return true;
        }
        catch (Exception ex)
        {
            _logService.Error("파일 저장 실패: " + ex.Message);
            DialogService.Instance.ShowToast("파일 저장 실패: " + ex.Message, ToastType.Error);
            return false;
        }
    }

    [RelayCommand]
    private void AddEntry()
    {
        // Appending with Index Count+1 keeps Index equal to position without renumbering.
        var item = new ScheduleEntryItem { Index = Entries.Count + 1, Enabled = true };
        Entries.Add(item);
        SelectedIndex = Entries.Count - 1;
        Modified = true;
    }

    [RelayCommand]
    private void RemoveEntry()
    {
        if (SelectedIndex < 0 || SelectedIndex >= Entries.Count) return;

        var item = Entries[SelectedIndex];
        // A row with a file or text is blanked in place and keeps its slot. Only an already empty
        // row is actually removed, so deleting a filled row takes two presses. The blanked row
        // keeps its speed, hold time, file type, division size, background and exit directions.
        if (!string.IsNullOrEmpty(item.FileName) || !string.IsNullOrEmpty(item.Text))
        {
            // Reset item to empty instead of removing
            item.FileName = "";
            item.Text = "";
            item.Enabled = false;
            item.Blocks = [new EditorTextBlock()];
            item.BFormKind = 0;
            item.MainEnterEffect = 0;
            item.MainEnterDirection = 0;
            item.MainExitEffect = -1;
            item.SplitEnterEffect = -1;
            item.SplitExitEffect = -1;
            Modified = true;
            // The selection did not change, so the preview is refreshed explicitly.
            RefreshPreview();
        }
        else
        {
            // The last remaining row is never removed.
            if (Entries.Count <= 1) return;
            Entries.RemoveAt(SelectedIndex);
            for (var i = 0; i < Entries.Count; i++)
                Entries[i].Index = i + 1;
            // Removing the bottom row moves the selection to the new bottom row.
            if (SelectedIndex >= Entries.Count)
                SelectedIndex = Entries.Count - 1;
            Modified = true;
        }
    }

    [RelayCommand]
    private void MoveUp()
    {
        // Already at the top, or nothing selected.
        if (SelectedIndex <= 0) return;
        var idx = SelectedIndex;
        (Entries[idx], Entries[idx - 1]) = (Entries[idx - 1], Entries[idx]);
        // After swapping, only the two touched rows need renumbering: with idx 2, positions 1 and
        // 2 get Index 2 and 3.
        Entries[idx - 1].Index = idx;
        Entries[idx].Index = idx + 1;
        SelectedIndex = idx - 1;
        Modified = true;
    }

    [RelayCommand]
    private void MoveDown()
    {
        // Already at the bottom, or nothing selected.
        if (SelectedIndex < 0 || SelectedIndex >= Entries.Count - 1) return;
        var idx = SelectedIndex;
        (Entries[idx], Entries[idx + 1]) = (Entries[idx + 1], Entries[idx]);
        Entries[idx].Index = idx + 1;
        Entries[idx + 1].Index = idx + 2;
        SelectedIndex = idx + 1;
        Modified = true;
    }

    [RelayCommand]
    private void DuplicateEntry()
    {
        if (SelectedIndex < 0 || SelectedIndex >= Entries.Count) return;
        var source = Entries[SelectedIndex];
        // Blocks are cloned one by one so editing the copy leaves the source's blocks untouched;
        // Index is provisional until the renumber below.
        var copy = new ScheduleEntryItem
        {
            Index = Entries.Count + 1,
            Enabled = source.Enabled,
            Text = source.Text,
            FileName = source.FileName,
            FileType = source.FileType,
            MarkerPageNumber = source.MarkerPageNumber,
            MainEnterEffect = source.MainEnterEffect,
            MainEnterDirection = source.MainEnterDirection,
            MainExitEffect = source.MainExitEffect,
            MainExitDirection = source.MainExitDirection,
            SplitEnterEffect = source.SplitEnterEffect,
            SplitEnterDirection = source.SplitEnterDirection,
            SplitExitEffect = source.SplitExitEffect,
            SplitExitDirection = source.SplitExitDirection,
            Speed = source.Speed,
            HoldTime = source.HoldTime,
            BFormKind = source.BFormKind,
            BFormSize = source.BFormSize,
            BgImageNo = source.BgImageNo,
            Blocks = [.. source.Blocks.Select(b => b.Clone())]
        };
        // The copy lands right after the source: duplicating position 1 of 3 gives 4 rows numbered
        // 1 to 4, and the selection moves to the copy at position 2.
        Entries.Insert(SelectedIndex + 1, copy);
        for (var i = 0; i < Entries.Count; i++)
            Entries[i].Index = i + 1;
        SelectedIndex++;
        Modified = true;
    }

    [RelayCommand]
    private async Task CloseFileAsync()
    {
        // Same Cancel/Yes/No handling as NewFileAsync.
        if (Modified)
        {
            var confirm = await DialogService.Instance.ShowSaveConfirmAsync("변경사항 저장", "변경사항을 저장하시겠습니까?");
            if (confirm == ConfirmResult.Cancel) return;
            if (confirm == ConfirmResult.Yes && !TrySaveFile()) return;
        }
        ResetToNew();
    }

    /// <summary>
    /// [표시목록 전송] — 저장된 .pla/.bgp 파일 기준으로 전송한다.
    /// 저장 안 했으면 저장부터 요청(저장 다이얼로그).
    /// </summary>
    [RelayCommand]
    private async Task SendAllAsync()
    {
        // At least one row needs a file or text; otherwise only a warning is logged.
        if (!Entries.Any(e => !string.IsNullOrEmpty(e.FileName) || !string.IsNullOrEmpty(e.Text)))
        {
            _logService.Warn("전송할 항목이 없습니다");
            return;
        }

        // A never-saved list must be saved first. The path is still empty afterwards if Save As
        // was cancelled or failed.
        if (string.IsNullOrEmpty(FilePath))
        {
            var ans = await DialogService.Instance.ShowSaveConfirmAsync(
                "저장 확인", "전송하기 전에 파일을 저장해야 합니다.\n저장하시겠습니까?");
            if (ans != ConfirmResult.Yes) return;
            SaveFileAs();
            if (string.IsNullOrEmpty(FilePath)) return; // 저장 취소
        }
        else if (Modified)
        {
            // Here Cancel stops, Yes saves, and No goes on without saving. The transfer is given
            // the in-memory Entries in every case, and it continues even if that save fails.
            var ans = await DialogService.Instance.ShowSaveConfirmAsync(
                "저장 확인", "변경사항을 저장하고 전송하시겠습니까?");
            if (ans == ConfirmResult.Cancel) return;
            if (ans == ConfirmResult.Yes) SaveFile();
        }

        // Like DoSave, the extension alone picks the transfer mode.
        var mode = FilePath.EndsWith(".bgp", StringComparison.OrdinalIgnoreCase)
            ? TransferMode.Bgp
            : TransferMode.Pla;

        // 파일 존재 사전검사 — 없으면 어떤 파일이 없는지 알리고 중단.
        var missing = _transferService.ValidateFilesExist(Entries);
        if (missing.Count > 0)
        {
            var msg = "다음 파일을 찾을 수 없어 전송을 중단합니다.\n"
                    + "USB 분리·파일 이동/삭제 여부를 확인하세요.\n\n"
                    + string.Join("\n", missing);
            await DialogService.Instance.ShowAlertAsync(
                "전송 불가 — 파일 없음", msg, AlertType.Error);
            _logService.Warn($"전송 중단 — 파일 없음 {missing.Count}개");
            return;
        }

        // 콘텐츠 크기 검사 — 표시영역보다 큰 파일은 중단.
        var sizeErrors = _transferService.ValidateFileSizes(Entries);
        if (sizeErrors.Count > 0)
        {
            var msg = "전광판 화면 영역보다 더 큰 이미지는 표시할 수 없습니다.\n\n"
                    + string.Join("\n", sizeErrors);
            await DialogService.Instance.ShowAlertAsync(
                "전송 불가", msg, AlertType.Error);
            _logService.Warn($"전송 중단 — 크기 초과 파일 {sizeErrors.Count}개");
            return;
        }

        if (!await ConfirmLegacyOverwritesDcv2Async())
            return;

        // The dialog supplies the progress sink and the cancellation token handed to the service.
        var (progress, ct) = DialogService.Instance.ShowProgressDialog($"스케줄 전송 ({mode})");
        try
        {
            // Task.Run keeps the transfer off the UI thread. Step callbacks report progress and
            // log at debug level, and the last delegate rewrites the dialog text.
            var success = await Task.Run(() => _transferService.SendAllAsync(Entries, (p, msg) =>
            {
                progress.Report(p);
                _logService.Debug(msg);
            }, ct, mode, msg => DialogService.Instance.UpdateProgressMessage(msg)));

            // Each outcome, including cancellation and exceptions, closes the dialog before the
            // toast.
            DialogService.Instance.CloseProgressDialog();
            if (success)
            {
                DialogService.Instance.ShowToast("전송 완료", ToastType.Success);
            }
            else
            {
                _logService.Warn("[FAIL] 스케줄 전송 실패");
                // 실패 사유가 있으면 토스트에 포함.
                var reason = _transferService.LastFailureReason;
                DialogService.Instance.ShowToast(
                    reason == null ? "전송 실패" : $"전송 실패\n{reason}",
                    ToastType.Error);
            }
        }
        catch (OperationCanceledException)
        {
            DialogService.Instance.CloseProgressDialog();
            DialogService.Instance.ShowToast("전송 취소됨", ToastType.Warning);
        }
        catch (Exception ex)
        {
            DialogService.Instance.CloseProgressDialog();
            _logService.Error("[FAIL] 스케줄 전송 실패: " + ex.Message);
            DialogService.Instance.ShowToast("전송 실패: " + ex.Message, ToastType.Error);
        }
    }

    /// <summary>
    /// TCP 연결된 보드에 DCv2 콘텐츠가 저장돼 있으면, 레거시 전송으로 그 콘텐츠가 삭제됨을 알리고 확인받는다.
    /// DCv2 지원/목록은 전송 시점에 라이브로 재조회해 판정한다.
    /// </summary>
    private async Task<bool> ConfirmLegacyOverwritesDcv2Async()
    {
        var settings = _settingService.Current;
        // Only TCP-type connections with a configured IP are checked; every other case proceeds
        // without asking.
        var isTcp = settings.ConnectType is TransportType.Tcp
            or TransportType.DirectTcp or TransportType.WifiTcp;
        if (!isTcp) return true;
        var ip = settings.TcpIp;
        if (string.IsNullOrWhiteSpace(ip)) return true;

        // A probe result of false or null means no prompt is needed.
        var probe = await _dcv2Service.ProbeSupportedAsync(ip);
        if (probe != true) return true;

        var existing = await _dcv2Service.GetListAsync(ip);
        // A failed list query or an empty list also proceeds; otherwise the user's answer decides.
        if (!existing.IsSuccess || existing.Value.Count == 0) return true;

        return await DialogService.Instance.ShowConfirmAsync(
            "콘텐츠 보내기",
            $"이 보드에는 새 방식 콘텐츠 {existing.Value.Count}개가 저장돼 있습니다.\n"
            + "지금 전송하면 그 콘텐츠가 모두 삭제됩니다(보드는 한 번에 한 방식만 저장합니다).\n\n"
            + "전광판이 저장 방식을 바꾸는 데 20초 안팎이 걸릴 수 있습니다.\n"
            + "전송이 잠시 멈춘 것처럼 보여도 취소하지 말고 기다려 주세요.\n\n"
            + "계속할까요?",
            "보내기", "취소", isDestructive: true);
    }

    /// <summary>
    /// Linear scan for the option whose ProtocolValue is nearest. The strict &lt; gives ties to the
    /// earlier index, and an empty table returns 0. With values 10, 20, 30 and input 24, the result
    /// is index 1.
    /// </summary>
    private static int FindClosestSpeedIndex(int protocolValue)
    {
        var closest = 0;
        var minDiff = int.MaxValue;
        for (var i = 0; i < EditorData.SpeedOptions.Length; i++)
        {
            var diff = Math.Abs(EditorData.SpeedOptions[i].ProtocolValue - protocolValue);
            if (diff < minDiff) { minDiff = diff; closest = i; }
        }
        return closest;
    }

    /// <summary>
    /// Same nearest-match scan as FindClosestSpeedIndex, over the hold-time table.
    /// </summary>
    private static int FindClosestHoldIndex(int protocolValue)
    {
        var closest = 0;
        var minDiff = int.MaxValue;
        for (var i = 0; i < EditorData.HoldTimeOptions.Length; i++)
        {
            var diff = Math.Abs(EditorData.HoldTimeOptions[i].ProtocolValue - protocolValue);
            if (diff < minDiff) { minDiff = diff; closest = i; }
        }
        return closest;
    }

}
