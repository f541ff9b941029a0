// Stand-in for the dbNet network module (the DIBD / DB300 module and its V2 successor), a device this machine lacks.
// It listens on UDP 127.0.0.1 only, on one port (5108 wired, 5107 Wi-Fi: the ports DbNetService and DbNetV2Service send
// to), and answers from its own state what they send; nothing here talks to a real device or any other address.
using System.Net;
using System.Net.Sockets;
using System.Text;
using DibdProtocol.Protocol;

namespace DalnoDex.Stubs;

/// <summary>
/// One module. Text commands (ASCII lines ending in CRLF), in the shapes DbNetService builds and parses:
/// <list type="bullet">
/// <item><c>SEARCHING DIBD</c> → <c>DIBD</c>, two spaces, its settings record, CRLF. The record is laid out as the body of a SETT
/// (MAC, IP, subnet, gateway, port, DHCP, server IP / port / mode, name, keep-alive, DNS name, SSID, password, AP mode).</item>
/// <item><c>SETT</c> for its MAC → that body becomes its record, so the next search shows it; no reply.</item>
/// <item><c>RESET</c> for its MAC → <see cref="Resets"/> + 1; no reply.</item>
/// <item><c>INFO_R</c> for its MAC → the lines <c>INFO_R</c>, MAC, the three INFO digits (debug, port, baud index), interface
/// (<c>E</c> wired, <c>W</c> Wi-Fi) and firmware.</item>
/// <item><c>INFO_W</c> for its MAC → the three INFO digits kept (what the next INFO_R gives); no reply.</item>
/// </list>
/// V2 frames (first byte 0xDB, <see cref="DibdNetV2Framer"/>; each reply is the request's command with bit 7 set):
/// DISCOVER → its MAC and the fields IP, netmask, gateway, TCP port, DHCP, network name and firmware (the 44-byte layout
/// DbNetV2Service parses); READ_REQ → status 0, FID, value; WRITE_REQ → the value kept, status 0. A field it lacks, or a value
/// of another size than the field's, is answered with status 0x02. Commands for another MAC and anything else get no answer.
/// </summary>
public sealed class DbNetModule : IDisposable
{
    public const int WiredPort = 5108;
    public const int WifiPort = 5107;
    private const byte Refused = 0x02;

    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<DibdNetV2FieldId, byte[]> _fields;
    private readonly string _interface;
    private byte[] _record;
    private string _info = "010";
    private int _resets;

    public DbNetModule(int port = WiredPort, string mac = "00:1A:2B:3C:4D:01", string name = "DBNET", bool wifi = false)
    {
        Mac = mac;
        _interface = wifi ? "W" : "E";
        _record = Encoding.ASCII.GetBytes(string.Join("  ", mac, "127.000.000.001", "255.000.000.000", "127.000.000.001", "05000",
            "30", "127.000.000.001", "05000", "30", name.PadRight(20)[..20], "010", new string(' ', 30), new string(' ', 20),
            new string(' ', 20), "30"));
        _fields = new()
        {
            [DibdNetV2FieldId.Serial] = [1, 0, 0, 0],
            [DibdNetV2FieldId.ModelNo] = [0x2C, 0x01, 0, 0],
            [DibdNetV2FieldId.FwVersion] = [2, 1, 0, 0],
            [DibdNetV2FieldId.Fid_IP] = [127, 0, 0, 1],
            [DibdNetV2FieldId.Fid_Netmask] = [255, 0, 0, 0],
            [DibdNetV2FieldId.Fid_Gateway] = [127, 0, 0, 1],
            [DibdNetV2FieldId.TcpPort] = [0x88, 0x13],   // 5000, little-endian
            [DibdNetV2FieldId.DhcpClient] = [0],
            [DibdNetV2FieldId.KeepAlive] = [10],
            [DibdNetV2FieldId.NetworkName] = Encoding.UTF8.GetBytes(name.PadRight(20, '\0'))[..20],
        };
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = ServeAsync(_stop.Token);
    }

    /// <summary>Its MAC as the program shows it (<c>00:1A:…</c>).</summary>
    public string Mac { get; }

    /// <summary>RESET commands it took.</summary>
    public int Resets => Volatile.Read(ref _resets);

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }

    private async Task ServeAsync(CancellationToken stop)
    {
        while (true)
        {
            try
            {
                var rx = await _udp.ReceiveAsync(stop).ConfigureAwait(false);
                var reply = rx.Buffer is [DibdNetV2Framer.Version, ..] ? AnswerV2(rx.Buffer) : AnswerText(rx.Buffer);
                if (reply is not null) await _udp.SendAsync(reply, rx.RemoteEndPoint, stop).ConfigureAwait(false);
            }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            catch (SocketException) { }   // Windows reports an ICMP "port unreachable" for an earlier reply here
        }
    }

    private byte[]? AnswerText(byte[] data)
    {
        string text = Encoding.Latin1.GetString(data);
        if (text.StartsWith("SEARCHING DIBD")) return [.. "DIBD  "u8, .. _record, .. "\r\n"u8];
        string cmd = text.Split(' ')[0];
        int macAt = cmd.Length + 2;   // "SETT  {mac}", "RESET  {mac}", "INFO_R  {mac}", "INFO_W  {mac}  {digits}"
        if (text.Length < macAt + Mac.Length || text.Substring(macAt, Mac.Length) != Mac) return null;
        switch (cmd)
        {
            case "SETT": _record = data[macAt..^2]; break;   // the body without its CRLF
            case "RESET": Interlocked.Increment(ref _resets); break;
            case "INFO_R": return Encoding.ASCII.GetBytes($"INFO_R\r\n{Mac}\r\n{_info}\r\n{_interface}      V26.01.22F\r\n");
            case "INFO_W": _info = text.Substring(macAt + Mac.Length + 2, 3); break;
        }
        return null;
    }

    private byte[]? AnswerV2(byte[] raw)
    {
        if (!DibdNetV2Framer.TryDeframe(raw, out var cmd, out var seq, out var p)) return null;
        byte[]? payload = cmd switch
        {
            DibdNetV2Command.DISCOVER => [.. Convert.FromHexString(Mac.Replace(":", "")), .. F(DibdNetV2FieldId.Fid_IP),
                .. F(DibdNetV2FieldId.Fid_Netmask), .. F(DibdNetV2FieldId.Fid_Gateway), .. F(DibdNetV2FieldId.TcpPort),
                .. F(DibdNetV2FieldId.DhcpClient), .. F(DibdNetV2FieldId.NetworkName), .. F(DibdNetV2FieldId.FwVersion)[..3]],
            DibdNetV2Command.READ_REQ when p.Length == 1 =>
                _fields.TryGetValue((DibdNetV2FieldId)p[0], out var v) ? [0, p[0], .. v] : [Refused, p[0]],
            DibdNetV2Command.WRITE_REQ when p.Length > 1 => [Write((DibdNetV2FieldId)p[0], p[1..])],
            _ => null,
        };
        return payload is null ? null : DibdNetV2Framer.Frame((DibdNetV2Command)((byte)cmd | 0x80), seq, payload);
    }

    private byte[] F(DibdNetV2FieldId fid) => _fields[fid];

    private byte Write(DibdNetV2FieldId fid, byte[] value)
    {
        if (!_fields.TryGetValue(fid, out var old) || old.Length != value.Length) return Refused;
        _fields[fid] = value;
        return 0;
    }
}
