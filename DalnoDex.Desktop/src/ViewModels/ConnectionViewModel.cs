/*
 * Holds the serial, TCP and UDP connection settings as bindable properties and keeps them in sync
 * with the setting service. The constructor loads every value from the service's current settings
 * and then fills the serial port list. Saving copies all eight values back in one update.
 * Refreshing the ports asks the operating system for port names, and a failure only logs a
 * warning.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Services;
using System.IO.Ports;

namespace DalnoDex.Desktop.ViewModels;

public partial class ConnectionViewModel : ObservableObject
{
    private readonly SettingService _settingService;
    private readonly LogService _logService;

    /// <summary>
    /// These initial values are replaced by LoadSettings during construction.
    /// </summary>
    [ObservableProperty] private string _selectedPort = "COM1";
    [ObservableProperty] private int _selectedBaudRate = 9600;
    [ObservableProperty] private string _tcpIp = "192.168.1.241";
    [ObservableProperty] private int _tcpPort = 5000;
    [ObservableProperty] private string _udpIp = "192.168.1.241";
    [ObservableProperty] private int _udpPort = 5000;
    [ObservableProperty] private bool _keepOpen = true;
    [ObservableProperty] private int _responseLatency = 1000;

    public ObservableCollection<string> AvailablePorts { get; } = new();
    public ObservableCollection<int> BaudRates { get; } = new() { 9600, 19200, 38400, 57600, 115200 };

    public ConnectionViewModel(SettingService settingService, LogService logService)
    {
        _settingService = settingService;
        _logService = logService;
        // Runs only after both services are assigned, because it reads the settings and
        // RefreshPorts may log a warning.
        LoadSettings();
    }

    [RelayCommand]
    private void RefreshPorts()
    {
        // The list is cleared before enumerating, so a failed lookup leaves it empty.
        AvailablePorts.Clear();
        try { foreach (var p in SerialPort.GetPortNames()) AvailablePorts.Add(p); }
        catch { _logService.Warn("시리얼 포트 목록 조회 실패"); }
    }

    [RelayCommand]
    private void SaveSettings()
    {
        PersistSettings();
        DialogService.Instance.ShowToast("설정 저장 완료", ToastType.Success);
    }

    /// <summary>
    /// The with-expression copies the current record, so settings this view does not edit keep
    /// their stored values.
    /// </summary>
    public void PersistSettings() => _settingService.Update(s => s with
    {
        OpenPortName = SelectedPort, SerialBaudRate = SelectedBaudRate,
        TcpIp = TcpIp, TcpPort = TcpPort, UdpIp = UdpIp, UdpPort = UdpPort,
        KeepOpen = KeepOpen, ResponseLatencyMs = ResponseLatency
    });

    private void LoadSettings()
    {
        var s = _settingService.Current;
        SelectedPort = s.OpenPortName;
        SelectedBaudRate = s.SerialBaudRate;
        TcpIp = s.TcpIp;
        TcpPort = s.TcpPort;
        UdpIp = s.UdpIp;
        UdpPort = s.UdpPort;
        KeepOpen = s.KeepOpen;
        ResponseLatency = s.ResponseLatencyMs;
        // This runs after SelectedPort is restored, so SelectedPort may name a port that is not in
        // AvailablePorts.
        RefreshPorts();
    }
}
