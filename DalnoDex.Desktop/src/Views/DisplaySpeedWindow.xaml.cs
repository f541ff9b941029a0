/*
 * Lets the user pick a display speed and sends it as J2 fallback command 54.
 */
using System.Windows;
using System.Windows.Controls;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Views;

public partial class DisplaySpeedWindow : Window
{
    private readonly MessageService _msg;
    private readonly ConnectionService _conn;

    public DisplaySpeedWindow(MessageService msg, ConnectionService conn)
    {
        InitializeComponent();
        _msg = msg;
        _conn = conn;
        // The "none" entry sits at index 0, so each selected index equals the value sent: 0 for
        // none, 1 fastest through 99 slowest.
        cbSpeed.Items.Add("사용안함");
        for (int i = 1; i < 100; i++)
        {
            var label = i == 1 ? "1 (빠름)" : i == 99 ? "99 (느림)" : i.ToString();
            cbSpeed.Items.Add(label);
        }
        cbSpeed.SelectedIndex = 0;
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        int s = cbSpeed.SelectedIndex;
        // The index is sent zero-padded to two digits as the main data and space-padded as the
        // fallback text; e.g. index 7 gives "07" and "  7".
        await _msg.SendCommandWithFallbackAsync(_conn, "J2", "54", $"{s:D2}", $" {s,2}", default, "표시속도");
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
