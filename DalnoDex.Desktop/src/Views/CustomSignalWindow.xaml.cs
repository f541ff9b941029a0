/*
 * Window for sending custom signal codes: typed codes can be sent at once or added to a saved list
 * and sent, and list entries can be sent or deleted. The window keeps its own list loaded from the
 * settings view model, and each add or delete saves that list back and then rebuilds the list box.
 * All sending goes through SendCustomSignalAsync, and a success toast appears only when it returns
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

/// <summary>
/// 사용자정의표출
/// 임의부호를 전송
/// </summary>
public partial class CustomSignalWindow : Window
{
    private readonly SettingsViewModel _settingsVm;
    /// <summary>
    /// Working copy that the list box mirrors, so every change to it must be followed by
    /// RefreshList to stay visible.
    /// </summary>
    private readonly List<string> _signals;

    public CustomSignalWindow(SettingsViewModel settingsVm)
    {
        InitializeComponent();
        _settingsVm = settingsVm;
        _signals = settingsVm.GetCustomSignals();
        RefreshList();
    }

    private void RefreshList()
    {
        // Clearing first keeps repeated calls from showing entries twice.
        lstCustomSignals.Items.Clear();
        foreach (var sig in _signals)
            lstCustomSignals.Items.Add(sig);
    }

    /// <summary>즉시전송</summary>
    private async void OnSendDirect(object sender, RoutedEventArgs e)
    {
        // Trim makes whitespace-only input count as empty, so "  " becomes "" and only shows the
        // info toast.
        var code = txtSignalCode.Text.Trim();
        if (string.IsNullOrEmpty(code))
        {
            DialogService.Instance.ShowToast("표출신호 코드를 입력하세요.", ToastType.Info);
            return;
        }

        // When the send returns false, this handler shows nothing.
        var ok = await _settingsVm.SendCustomSignalAsync(code);
        if (ok) DialogService.Instance.ShowToast($"전송: {code}", ToastType.Success);
    }

    /// <summary>등록 후 전송</summary>
    private async void OnRegisterAndSend(object sender, RoutedEventArgs e)
    {
        var code = txtSignalCode.Text.Trim();
        if (string.IsNullOrEmpty(code))
        {
            DialogService.Instance.ShowToast("표출신호 코드를 입력하세요.", ToastType.Info);
            return;
        }

        // Contains compares exact strings, so a code already in the list is not added or saved
        // again but is still sent below.
        if (!_signals.Contains(code))
        {
            _signals.Add(code);
            _settingsVm.SaveCustomSignals(_signals);
            RefreshList();
        }

        var ok = await _settingsVm.SendCustomSignalAsync(code);
        if (ok) DialogService.Instance.ShowToast($"등록 + 전송: {code}", ToastType.Success);
    }

    /// <summary>목록에서 선택하여 전송</summary>
    private async void OnSendSelected(object sender, RoutedEventArgs e)
    {
        // A missing selection is null and fails the pattern, which leads to the prompt toast.
        if (lstCustomSignals.SelectedItem is not string selected)
        {
            DialogService.Instance.ShowToast("전송할 신호를 선택하세요.", ToastType.Info);
            return;
        }

        var ok = await _settingsVm.SendCustomSignalAsync(selected);
        if (ok) DialogService.Instance.ShowToast($"전송: {selected}", ToastType.Success);
    }

    /// <summary>목록 항목 더블클릭 시 바로 전송</summary>
    private async void OnListDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // With no selection a double-click does nothing and shows no toast.
        if (lstCustomSignals.SelectedItem is string selected)
        {
            var ok = await _settingsVm.SendCustomSignalAsync(selected);
            if (ok) DialogService.Instance.ShowToast($"전송: {selected}", ToastType.Success);
        }
    }

    /// <summary>선택 삭제</summary>
    private void OnDeleteSelected(object sender, RoutedEventArgs e)
    {
        if (lstCustomSignals.SelectedItem is not string selected)
        {
            DialogService.Instance.ShowToast("삭제할 신호를 선택하세요.", ToastType.Info);
            return;
        }

        // The list is saved before RefreshList, so the stored list and the list box match.
        _signals.Remove(selected);
        _settingsVm.SaveCustomSignals(_signals);
        RefreshList();

        DialogService.Instance.ShowToast($"삭제: {selected}", ToastType.Success);
    }

    /// <summary>
    /// Closing needs no save because each add or delete has already saved the list.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
