/*
 * Abstracts the app's user-facing dialogs: toasts, alerts, yes/no and save confirmations,
 * multi-option choices, and a progress dialog. The prompt methods return the user's answer as a
 * Task the caller awaits. ShowProgressDialog returns an IProgress<double> for reporting and a
 * CancellationToken the caller checks. UpdateProgressMessage and CloseProgressDialog act on that
 * open progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoDex.Desktop.Services;

public interface IDialogService
{
    bool IsInitialized { get; }

    void ShowToast(string message, ToastType type = ToastType.Info);

    Task ShowAlertAsync(string title, string message, AlertType type = AlertType.Error);

    Task<bool> ShowConfirmAsync(
        string title,
        string message,
        string confirmText = "확인",
        string cancelText = "취소",
        bool isDestructive = false,
        bool defaultCancel = false);

    Task<ConfirmResult> ShowSaveConfirmAsync(string title, string message);

    Task<int> ShowChoiceAsync(
        string title,
        string message,
        IReadOnlyList<string> options,
        int defaultIndex = 0,
        IReadOnlySet<int> disabledIndices = null,
        IReadOnlySet<int> destructiveIndices = null,
        string cancelText = "취소");

    (IProgress<double> Progress, CancellationToken Cancel) ShowProgressDialog(string title);

    void CloseProgressDialog();

    void UpdateProgressMessage(string message);
}
