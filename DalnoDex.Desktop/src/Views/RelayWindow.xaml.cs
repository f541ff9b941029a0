using System.Windows;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Views;

/// <summary>
/// 릴레이 출력 ON/OFF. LED ON/OFF(P3/21, 데이터 "1"/"0")와 같은 신→구 폴백 전송을 쓴다.
/// 릴레이의 명령 코드는 저장소 어디에도 없어 그 다음 번호 P4/22를 골랐다.
/// </summary>
public partial class RelayWindow : Window
{
    private readonly MessageService _msg;
    private readonly ConnectionService _conn;

    public RelayWindow(MessageService msg, ConnectionService conn)
    {
        InitializeComponent();
        _msg = msg;
        _conn = conn;
    }

    private async void OnRelayOn(object sender, RoutedEventArgs e) => await SendAsync(true);

    private async void OnRelayOff(object sender, RoutedEventArgs e) => await SendAsync(false);

    /// <summary>
    /// Data is "1" for on and "0" for off, the same values LED ON/OFF uses. No legacy data string
    /// is passed.
    /// </summary>
    private Task SendAsync(bool on)
        => _msg.SendCommandWithFallbackAsync(_conn, "P4", "22", on ? "1" : "0", null, loggingLabel: on ? "릴레이 ON" : "릴레이 OFF");

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
