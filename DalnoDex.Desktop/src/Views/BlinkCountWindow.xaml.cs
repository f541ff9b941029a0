/*
 * Lets the user pick a blink count from 1 to 20 and sends it through MessageService as a J3
 * command with code 55, passing two formatted forms of the count.
 */
using System.Windows;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Views;

public partial class BlinkCountWindow : Window
{
    private readonly MessageService _msg;
    private readonly ConnectionService _conn;

    public BlinkCountWindow(MessageService msg, ConnectionService conn)
    {
        InitializeComponent();
        _msg = msg;
        _conn = conn;

        // 1~20 회 콤보박스 채우기, 기본 8회
        for (int i = 1; i <= 20; i++)
            cbCount.Items.Add(i == 8 ? $"{i}회 (기본)" : $"{i}회");
        cbCount.SelectedIndex = 7; // 8회 (0-based)
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // Items start at 1, so index 7 gives 8, formatted as "08" and " 8".
        int count = cbCount.SelectedIndex + 1;
        await _msg.SendCommandWithFallbackAsync(
            _conn, "J3", "55", $"{count:D2}", $" {count,2}", loggingLabel: $"깜빡임횟수({count}회)");
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
