/*
 * Keeps a list of the serial port names that the resolver does not report as incoming Bluetooth
 * ports, and raises PortsChanged when that list changes. RegisterHwnd hooks WndProc into the
 * window's message loop once. Device arrival, removal-complete and node-change messages restart a
 * 250 ms DispatcherTimer, so a burst of messages ends in a single Refresh after the last one. That
 * timer-driven Refresh calls the resolver's Invalidate first, while direct calls do not. _last
 * holds the latest list and is compared with each new one, ignoring case, before the event fires.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// Win32 WM_DEVICECHANGE 기반 COM 포트 목록 변화 이벤트.
/// DBT_DEVICEARRIVAL / DBT_DEVICEREMOVECOMPLETE / DBT_DEVNODES_CHANGED 감지,
/// 250ms 디바운스 후 SerialPort.GetPortNames() 와 BLE/BTH 필터 비교, 변경 시 PortsChanged.
/// </summary>
public sealed class SerialPortMonitor
{
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVNODES_CHANGED = 0x0007;

    private readonly BleBthPortResolver _resolver;
    private readonly DispatcherTimer _debounce;
    private bool _hooked;
    private IReadOnlyList<string> _last = Array.Empty<string>();

    public SerialPortMonitor(BleBthPortResolver resolver)
    {
        _resolver = resolver;
        // Each device message stops and restarts this timer, so Tick fires only after 250 ms with
        // no new message. Tick stops the timer so it runs just once.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            Refresh(invalidate: true);
        };
    }

    /// <summary>마지막으로 계산된 안전(USB-COM) 포트 목록.</summary>
    public IReadOnlyList<string> Current => _last;
    public event EventHandler<IReadOnlyList<string>>? PortsChanged;

    /// <summary>윈도우 핸들을 받아 WM_DEVICECHANGE 훅을 등록한다(1회).</summary>
    public void RegisterHwnd(nint hwnd)
    {
        // A second registration adds no further hook; it only recomputes the list.
        if (_hooked) { Refresh(); return; }
        var src = HwndSource.FromHwnd(hwnd);
        if (src == null) return;
        src.AddHook(WndProc);
        _hooked = true;
        Refresh();
    }

    public void Refresh(bool invalidate = false)
    {
        if (invalidate) _resolver.Invalidate();
        IReadOnlyList<string> cur;
        try
        {
            // A set ignoring case, so incoming ports drop out of the list however their names are
            // cased.
            var incoming = _resolver.GetIncomingBtPorts().ToHashSet(StringComparer.OrdinalIgnoreCase);
            cur = SerialPort.GetPortNames()
                .Where(p => !incoming.Contains(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(ExtractNumber)
                .ToList();
        }
        catch { return; }

        if (!SequenceEqualOi(cur, _last))
        {
            _last = cur;
            PortsChanged?.Invoke(this, cur);
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_DEVICECHANGE) return nint.Zero;
        int phase = wParam.ToInt32();
        if (phase == DBT_DEVICEARRIVAL || phase == DBT_DEVICEREMOVECOMPLETE || phase == DBT_DEVNODES_CHANGED)
        {
            // Stop then Start restarts the 250 ms countdown.
            _debounce.Stop();
            _debounce.Start();
        }
        return nint.Zero;
    }

    /// <summary>
    /// Joins every digit in the name and sorts by that number. "COM3" gives 3 and "COM10" gives 10,
    /// so COM3 comes first. A name with no digits, or with digits too long for an int, gives
    /// int.MaxValue and sorts last.
    /// </summary>
    private static int ExtractNumber(string portName)
    {
        var digits = new string(portName.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : int.MaxValue;
    }

    private static bool SequenceEqualOi(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
}
