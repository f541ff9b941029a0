/*
 * Covers actions on the selected media item and editing of the local playlist that is later sent
 * to the board as a schedule. Playlist add, remove and move only change the local collection and
 * take effect at once. Delete, preview, send and clear each go to the content service under
 * IsBusy. SendScheduleAsync checks every entry's display time before anything is sent, and it
 * converts seconds to milliseconds. A successful delete reloads the media list.
 */
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Dcv2;

namespace DalnoDex.Desktop.ViewModels;

public partial class Dcv2ViewModel
{
    /// <summary>스케줄 항목의 표시 시간(초) 파싱 — 1~3600 범위의 정수만 허용한다.</summary>
    internal static bool TryParseDurationSeconds(string? text, out int seconds)
    {
        // A null entry is read as empty and the text is trimmed, so "  30 " gives 30 and true.
        // "0", "3601" and "abc" all fail.
        if (int.TryParse((text ?? string.Empty).Trim(), out seconds) &&
            seconds is >= 1 and <= 3600)
            return true;

        // Seconds is reset because int.TryParse may have left an out-of-range value, such as 5000,
        // in it.
        seconds = 0;
        return false;
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // With no selection the command does nothing. The confirm dialog runs before IsBusy is
        // set, so cancelling never marks the view busy.
        if (IsBusy || SelectedItem is null) return;
        var confirm = await _dialogService.ShowConfirmAsync(
            "미디어 삭제", $"'{SelectedItem.Name}'을(를) 전광판에서 삭제할까요?",
            "삭제", "취소");
        if (!confirm) return;

        IsBusy = true;
        try
        {
            var result = await _service.DeleteAsync(Host, SelectedItem.Id);
            // The list is reloaded only after a successful delete. The status set next overwrites
            // the item count that the reload wrote.
            if (result.IsSuccess) await LoadListCoreAsync().ConfigureAwait(true);
            StatusText = result.IsSuccess ? "삭제 완료" : result.Error ?? "삭제하지 못했습니다.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        if (IsBusy || SelectedItem is null) return;
        IsBusy = true;
        try
        {
            // On success StatusText stays as it was.
            var result = await _service.PreviewAsync(Host, SelectedItem.Id);
            // 성공을 단정하지 않는다 — 실패만 표시한다.
            if (!result.IsSuccess) StatusText = result.Error ?? "10초 확인을 실행하지 못했습니다.";
        }
        finally { IsBusy = false; }
    }

    // ==================================================================================
    // V12~V14 — 편성표(재생 목록) 편집·전송·해제.
    // ==================================================================================

    [RelayCommand]
    private void AddToPlaylist()
    {
        if (SelectedItem is null)
        {
            _dialogService.ShowToast("재생목록에 추가할 미디어를 먼저 선택하세요.", ToastType.Info);
            return;
        }
        // No duplicate check is done, so the same media can appear several times in the playlist.
        Playlist.Add(new Dcv2PlaylistItem(SelectedItem.Id, SelectedItem.Name));
    }

    [RelayCommand]
    private void RemoveFromPlaylist()
    {
        if (SelectedPlaylistItem is null) return;
        Playlist.Remove(SelectedPlaylistItem);
    }

    [RelayCommand]
    private void MovePlaylistUp()
    {
        if (SelectedPlaylistItem is null) return;
        var index = Playlist.IndexOf(SelectedPlaylistItem);
        // Index 0 is already at the top and -1 means the item is not in the list; in both cases
        // nothing moves.
        if (index <= 0) return;
        Playlist.Move(index, index - 1);
    }

    [RelayCommand]
    private void MovePlaylistDown()
    {
        if (SelectedPlaylistItem is null) return;
        var index = Playlist.IndexOf(SelectedPlaylistItem);
        // With 3 entries the last index is 2, so index 2 or -1 returns without moving.
        if (index < 0 || index >= Playlist.Count - 1) return;
        Playlist.Move(index, index + 1);
    }

    [RelayCommand]
    private async Task SendScheduleAsync()
    {
        if (IsBusy) return;
        // The empty check runs before IsBusy is set, so it only updates the status and shows a
        // toast.
        if (Playlist.Count == 0)
        {
            StatusText = "재생목록이 비어 있습니다 — 미디어를 추가한 뒤 전송하세요.";
            _dialogService.ShowToast(StatusText, ToastType.Info);
            return;
        }

        var entries = new List<Dcv2ScheduleItem>(Playlist.Count);
        foreach (var pi in Playlist)
        {
            // The first invalid entry stops the whole send and nothing reaches the board.
            if (!TryParseDurationSeconds(pi.DurationText, out var seconds))
            {
                StatusText = $"'{pi.Name}'의 표시시간이 올바르지 않습니다 — 1~3600 사이 숫자를 입력하세요.";
                _dialogService.ShowToast("표시시간을 확인하세요 (1~3600초).", ToastType.Warning);
                return;
            }
            // An entry of "10" becomes 10000 ms. The largest allowed value, 3600 s, gives
            // 3,600,000, which fits in an int.
            entries.Add(new Dcv2ScheduleItem(pi.Id, seconds * 1000));
        }

        IsBusy = true;
        try
        {
            var result = await _service.SendScheduleAsync(Host, entries);
            if (result.IsSuccess)
            {
                // Applied is the count the service reports back, which can differ from the number
                // of entries sent.
                StatusText = $"목록 전송 완료 — {result.Value.Applied}개 순환 재생";
                _dialogService.ShowToast("목록을 전송했습니다.", ToastType.Success);
            }
            else
            {
                StatusText = result.Error ?? "목록을 전송하지 못했습니다.";
                _dialogService.ShowToast(StatusText, ToastType.Error);
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteScheduleAsync()
    {
        if (IsBusy) return;
        var confirm = await _dialogService.ShowConfirmAsync(
            "목록 해제", "전광판의 재생 목록을 해제할까요? 저장된 미디어 파일은 그대로 남습니다.",
            "해제", "취소", isDestructive: false);
        if (!confirm) return;

        IsBusy = true;
        try
        {
            var result = await _service.DeleteScheduleAsync(Host);
            if (result.IsSuccess)
            {
                // The local playlist is cleared only once the board confirms, so a failure keeps
                // it ready to resend.
                Playlist.Clear();
                StatusText = "목록을 해제했습니다.";
                _dialogService.ShowToast(StatusText, ToastType.Success);
            }
            else
            {
                StatusText = result.Error ?? "목록을 해제하지 못했습니다.";
                _dialogService.ShowToast(StatusText, ToastType.Error);
            }
        }
        finally { IsBusy = false; }
    }
}
