/*
 * Lists the machine's serial ports and tags each one as Bluetooth or incoming Bluetooth. It does
 * this by joining a WMI query of active Plug and Play port entries with the port names the serial
 * API reports. The joined list is built once and cached. GetPortDetails fills the cache on first
 * use, and the two filter methods derive from it. Invalidate forces the next call to query again.
 */
using System.Management;
using System.Text.RegularExpressions;

namespace DalnoDex.Desktop.Services;

public sealed record BtPortDetail(string PortName, bool IsBluetooth, bool IsIncoming);

public sealed class BleBthPortResolver
{
    private readonly object _lock = new();
    private IReadOnlyList<BtPortDetail>? _cached;

    public IReadOnlyList<string> GetBluetoothPorts()
    {
        return GetPortDetails()
            .Where(d => d.IsBluetooth)
            .Select(d => d.PortName)
            .ToList();
    }

    public IReadOnlyList<string> GetIncomingBtPorts()
    {
        return GetPortDetails()
            .Where(d => d.IsIncoming)
            .Select(d => d.PortName)
            .ToList();
    }

    public IReadOnlyList<BtPortDetail> GetPortDetails()
    {
        // The cache is read into a local once, so a concurrent Invalidate between the check and
        // the return cannot yield null. Only a miss takes the lock.
        var v = _cached;
        if (v != null) return v;
        lock (_lock)
        {
            // The cache is checked again under the lock, so threads that raced past the first
            // check run the query only once.
            _cached ??= QueryPortDetails();
            return _cached;
        }
    }

    public void Invalidate()
    {
        lock (_lock) _cached = null;
    }

    private static IReadOnlyList<BtPortDetail> QueryPortDetails()
    {
        var classified = new Dictionary<string, Helpers.BtComPortClassification>(StringComparer.OrdinalIgnoreCase);
        // If the WMI query throws, whatever was classified up to that point is kept, and every
        // other port is reported as non-Bluetooth.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID FROM Win32_PnPEntity " +
                "WHERE ClassGuid='{4d36e978-e325-11ce-bfc1-08002be10318}' AND ConfigManagerErrorCode=0");
            foreach (var item in searcher.Get().Cast<ManagementObject>())
            {
                var name = item["Name"]?.ToString() ?? "";
                var pnpId = item["PNPDeviceID"]?.ToString() ?? "";
                // Only entries whose Name carries a "(COMn)" suffix are mapped. For example, "Some
                // Device (COM5)" gives COM5.
                var match = ComSuffixRegex.Match(name);
                if (!match.Success) continue;
                var portName = $"COM{match.Groups[1].Value}";
                classified[portName] = Helpers.BtComPortClassifier.Classify(pnpId);
            }
        }
        catch { }

        // Ports the serial API knows about but WMI did not classify default to non-Bluetooth and
        // not incoming.
        return System.IO.Ports.SerialPort.GetPortNames()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p =>
            {
                var c = classified.TryGetValue(p, out var cl)
                    ? cl
                    : new Helpers.BtComPortClassification(Helpers.BtComPortKind.NonBluetooth, null);
                return new BtPortDetail(p, c.Kind != Helpers.BtComPortKind.NonBluetooth, c.Kind == Helpers.BtComPortKind.BtIncoming);
            })
            .OrderBy(d => ExtractNumber(d.PortName))
            .ToList();
    }

    private static int ExtractNumber(string portName)
    {
        // The sort is numeric, so COM10 follows COM9 rather than COM1. A name with no digits gets
        // int.MaxValue and sorts last.
        return int.TryParse(new string(portName.Where(char.IsDigit).ToArray()), out var n) ? n : int.MaxValue;
    }

    private static readonly Regex ComSuffixRegex = new(@"\(COM(\d+)\)", RegexOptions.Compiled);
}
