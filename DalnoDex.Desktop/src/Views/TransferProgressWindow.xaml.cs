/*
 * Runs a caller's transfer function on a pool thread while showing its progress. It hands the
 * function UpdateProgress and a token that the Cancel button or closing the window cancels.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DalnoDex.Desktop.Views;

public partial class TransferProgressWindow : Window
{
    private CancellationTokenSource? _cts;

    public TransferProgressWindow()
    {
        InitializeComponent();
    }

    public void UpdateProgress(double ratio, string message)
    {
        // The transfer calls this off the UI thread, so Invoke marshals the control updates back.
        Dispatcher.Invoke(() =>
        {
            // Ratio is scaled by 100, so 0.5 shows as 50.
            progressBar.Value = ratio * 100.0;
            txtStatus.Text = message;
        });
    }

    public async Task<bool> RunAsync(Func<Action<double, string>, CancellationToken, Task<bool>> transferFunc)
    {
        _cts = new CancellationTokenSource();
        btnCancel.IsEnabled = true;

        bool result = await Task.Run(() =>
            transferFunc(UpdateProgress, _cts.Token));

        Close();
        return result;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        btnCancel.IsEnabled = false;
        txtStatus.Text = "취소 중...";
    }

    protected override void OnClosed(EventArgs e)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        base.OnClosed(e);
    }
}
