/*
 * Loads the current MQTT settings into the form, then on save checks the broker and port, writes
 * all five values back through SettingService.Update and closes with a true dialog result. A
 * failed check leaves the window open and shows the reason in lblError.
 */
using System.Windows;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Views;

/// <summary>MQTT 링크 설정(브로커·포트·계정·장치 MAC)을 설정에 저장한다. 연결은 통신 탭의 "연결"이 한다.</summary>
public partial class MqttSettingWindow : Window
{
    private readonly SettingService _settingService;
    private readonly LogService _logService;

    public MqttSettingWindow(SettingService settingService, LogService logService)
    {
        InitializeComponent();
        _settingService = settingService;
        _logService = logService;
        // The controls exist only after InitializeComponent, so the fields are filled after it.
        var s = settingService.Current;
        txtBroker.Text = s.MqttBroker;
        txtPort.Text = s.MqttPort.ToString();
        txtUser.Text = s.MqttUsername;
        txtPassword.Password = s.MqttPassword;
        txtMac.Text = s.MqttMac;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var broker = txtBroker.Text.Trim();
        if (broker.Length == 0)
        {
            lblError.Text = "브로커 주소를 입력하세요";
            return;
        }
        // TryParse and the inclusive range reject "abc", "0" and "70000"; "8080" passes.
        if (!int.TryParse(txtPort.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            lblError.Text = "포트는 1~65535 사이여야 합니다";
            return;
        }
        // The record copy keeps every other setting unchanged. The password is stored untrimmed,
        // and an empty user or MAC is allowed.
        _settingService.Update(s => s with
        {
            MqttBroker = broker,
            MqttPort = port,
            MqttUsername = txtUser.Text.Trim(),
            MqttPassword = txtPassword.Password,
            MqttMac = txtMac.Text.Trim(),
        });
        _logService.Info($"MQTT 설정 저장: {broker}:{port}");
        DialogResult = true;
    }
}
