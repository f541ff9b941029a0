/*
 * Offers width and height multipliers from 1.0 to 3.0 and sends both together as J4 fallback
 * command 56.
 */
using System.Windows;
using System.Windows.Controls;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Views;

public partial class FontWeightWindow : Window
{
    private readonly MessageService _msg;
    private readonly ConnectionService _conn;

    public FontWeightWindow(MessageService msg, ConnectionService conn)
    {
        InitializeComponent();
        _msg = msg;
        _conn = conn;
        // The 3.05 bound tolerates drift from repeated 0.1 additions, so 3.0 is still listed,
        // giving 21 entries per box.
        for (double v = 1.0; v <= 3.05; v += 0.1)
        {
            string s = v.ToString("F1");
            cbWidth.Items.Add(s);
            cbHeight.Items.Add(s);
        }
        cbWidth.SelectedIndex = 0;
        cbHeight.SelectedIndex = 0;
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // A missing or unparsable selection falls back to 1.0.
        if (!double.TryParse(cbWidth.SelectedItem?.ToString(), out var w)) w = 1.0;
        if (!double.TryParse(cbHeight.SelectedItem?.ToString(), out var h)) h = 1.0;
        // Multipliers become tenths, e.g. width 2.5 and height 1.0 become 25 and 10, sent as
        // "2510" or " 25 10".
        int wi = (int)(w * 10), hi = (int)(h * 10);
        await _msg.SendCommandWithFallbackAsync(_conn, "J4", "56", $"{wi:D2}{hi:D2}", $" {wi} {hi}", default, "폰트두께배율");
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
