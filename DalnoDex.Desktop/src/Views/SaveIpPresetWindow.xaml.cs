/*
 * A modal dialog edits one IP preset. The constructor fills the four boxes from the current
 * settings or from built-in defaults. Save checks the fields in order and stops at the first bad
 * one, showing a message and moving focus to it. The Result properties are set, and DialogResult
 * made true, only after all four fields pass, so callers should read them only on a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalnoDex.Desktop.Config;

namespace DalnoDex.Desktop.Views;

/// <summary>
/// IP 프리셋 (IP, Subnet, Gateway, Port) 4개 값을 묶어 입력·저장하는 다이얼로그.
/// </summary>
public partial class SaveIpPresetWindow
{
    private const string DefaultIp      = "192.168.0.201";
    private const string DefaultSubnet  = "255.255.255.0";
    private const string DefaultGateway = "192.168.0.1";
    private const int    DefaultPort    = 5000;

    public string ResultIp      { get; private set; } = "";
    public string ResultSubnet  { get; private set; } = "";
    public string ResultGateway { get; private set; } = "";
    public int ResultPort { get; private set; }

    public SaveIpPresetWindow(AppSettings current)
    {
        InitializeComponent();

        // Blank or whitespace settings fall back to the defaults, and a port of zero or less
        // counts as unset.
        IpBox.Text      = string.IsNullOrWhiteSpace(current.IpPresetIp)      ? DefaultIp      : current.IpPresetIp;
        SubnetBox.Text  = string.IsNullOrWhiteSpace(current.IpPresetSubnet)  ? DefaultSubnet  : current.IpPresetSubnet;
        GatewayBox.Text = string.IsNullOrWhiteSpace(current.IpPresetGateway) ? DefaultGateway : current.IpPresetGateway;
        PortBox.Text    = current.IpPresetPort > 0
            ? current.IpPresetPort.ToString()
            : DefaultPort.ToString();
    }

    /// <summary>
    /// 오류 메시지를 ErrorText에 표시.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text       = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var ip = IpBox.Text.Trim();
        var subnet = SubnetBox.Text.Trim();
        var gateway = GatewayBox.Text.Trim();
        var portText = PortBox.Text.Trim();

        if (!IsValidIpv4(ip))
        {
            ShowError("올바른 IP 형식이 아닙니다.");
            IpBox.Focus();
            return;
        }

        if (!IsValidIpv4(subnet))
        {
            ShowError("올바른 Subnet 형식이 아닙니다.");
            SubnetBox.Focus();
            return;
        }

        if (!IsValidIpv4(gateway))
        {
            ShowError("올바른 Gateway 형식이 아닙니다.");
            GatewayBox.Focus();
            return;
        }

        // A TryParse failure and the range check share one message, so "abc", "0" and "70000" are
        // all rejected the same way.
        if (!int.TryParse(portText, out var port) || port < 1 || port > 65535)
        {
            ShowError("포트는 1-65535 사이의 숫자여야 합니다.");
            PortBox.Focus();
            return;
        }

        ResultIp      = ip;
        ResultSubnet  = subnet;
        ResultGateway = gateway;
        ResultPort    = port;
        // Setting DialogResult closes a window opened with ShowDialog and makes that call return
        // true.
        DialogResult  = true;
    }

    private static bool IsValidIpv4(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return false;
        var parts = ip.Split('.');
        if (parts.Length != 4) return false;
        foreach (var p in parts)
        {
            if (!int.TryParse(p, out var n) || n < 0 || n > 255) return false;
        }
        return true;
    }
}
