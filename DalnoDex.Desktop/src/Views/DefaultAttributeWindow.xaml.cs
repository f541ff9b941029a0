/*
 * Shows an editable default-attribute packet and sends it to the device. Command 32 goes through a
 * J1 fallback send, and any other command code goes through a plain EUC-KR ASCII send. On success
 * it shows a toast and closes.
 */
using System.Windows;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Views;

public partial class DefaultAttributeWindow : Window
{
    private readonly MessageService _messageService;
    private readonly ConnectionService _connectionService;

    public DefaultAttributeWindow(string defaultPacket, MessageService messageService, ConnectionService connectionService)
    {
        InitializeComponent();
        _messageService = messageService;
        _connectionService = connectionService;
        TxtPacket.Text = defaultPacket;
    }

    // 기본값 설정(32) 은 J1 컨텍스트를 보장하는 폴백 전송을 쓴다.
    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var packet = TxtPacket.Text.Trim();
        // Text not framed by ![ and !] is ignored without any message.
        if (!packet.StartsWith("![") || !packet.EndsWith("!]")) return;

        var content = packet[2..^2];
        if (content.Length < 4) return;
        // Once the frame is stripped, the first two characters are skipped, the next two are the
        // command code and the rest is data; e.g. "![AB32xyz!]" gives code "32" and data "xyz".
        var cmdCode = content[2..4];
        var data = content[4..];

        bool ok;
        if (cmdCode == "32")
        {
            var r32 = await _messageService.SendCommandWithFallbackAsync(_connectionService, "J1", "32", data, null, default, "기본값");
            ok = r32.IsSuccess;
        }
        else
        {
            var r = await _messageService.SendAsciiAsync(cmdCode, data, AsciiEncoding.EucKr, default, default, true, "기본속성", false);
            ok = r.IsSuccess;
        }

        // On failure the window stays open and nothing is shown here.
        if (ok)
        {
            DialogService.Instance.ShowToast("기본값 설정 전송 완료", ToastType.Success);
            Close();
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
