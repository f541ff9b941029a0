using System.Windows;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Views;

/// <summary>
/// 표출 오프셋(가로·세로 픽셀) 전송. 이웃 창(표출 속도 J2/54, 깜빡임 J3/55, 글자 굵기 J4/56)과 같은
/// 신(카테고리)→구(레거시) 폴백 전송을 쓴다. 오프셋의 명령 코드는 저장소 어디에도 없어
/// 그 다음 번호 J5/57을 골랐고, 데이터 형식도 글자 굵기와 같게(신 "XXYY", 구 " X Y") 두었다.
/// </summary>
public partial class OffsetWindow : Window
{
    private readonly MessageService _msg;
    private readonly ConnectionService _conn;

    public OffsetWindow(MessageService msg, ConnectionService conn)
    {
        InitializeComponent();
        _msg = msg;
        _conn = conn;
        // Item i holds the text of i, so SelectedIndex equals the chosen value. Capping at 99
        // keeps each D2 field exactly two digits.
        for (int i = 0; i < 100; i++)
        {
            cbX.Items.Add(i.ToString());
            cbY.Items.Add(i.ToString());
        }
        cbX.SelectedIndex = 0;
        cbY.SelectedIndex = 0;
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // Max guards against -1 when nothing is selected. x=3, y=12 sends "0312" on the new path
        // and " 3 12" on the legacy one.
        int x = Math.Max(0, cbX.SelectedIndex), y = Math.Max(0, cbY.SelectedIndex);
        await _msg.SendCommandWithFallbackAsync(_conn, "J5", "57", $"{x:D2}{y:D2}", $" {x} {y}", loggingLabel: $"오프셋({x},{y})");
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
