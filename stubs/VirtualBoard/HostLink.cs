// Part of the stand-in board (see VirtualBoard.cs): its host link — the TCP port the program's "TCP" connection
// talks to — on 127.0.0.1 only. It answers HEX frames and ASCII packets the way DibdProtocol's parser reads them.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using DibdProtocol.Codec;
using DibdProtocol.Protocol;
using NorbeVik.Core;

namespace DalnoDex.Stubs;

/// <summary>
/// Replies, one per request:
/// <list type="bullet">
/// <item>HEX (<c>FE … FF FF</c>): Echo → the same payload back; DisplayMessage → applied to <see cref="Controller"/>,
/// status 0x00 (0x40 when the payload does not parse); ReadVersion → the firmware-info line; any other known command →
/// status 0x00; an unknown command byte → status 0x10.</item>
/// <item>ASCII (<c>![AA…!]</c>), replied as <c>![AA{first two characters}{body}!]</c>: <c>81</c> → <c>0 </c> + the firmware-info
/// line; messages (<c>0/…</c>, <c>1/…</c>) → applied to <see cref="Controller"/>, <c>0</c>; legacy commands (two digits or
/// <c>B</c>+digit) → kept in <see cref="Settings"/>, <c>0</c>; the category commands it knows: <c>M9</c> soft reset,
/// <c>V3</c>/<c>V4</c> DCV2 play/stop (<c>{"play":1|0}</c>), <see cref="LicenseCommand"/> (unlicensed); every other
/// category command → <c>F3</c> (unsupported), so the program falls back to the legacy command.</item>
/// </list>
/// </summary>
public sealed class HostLink : IDisposable
{
    /// <summary>Model, firmware version and colour token, as the board's firmware-info line gives them.</summary>
    public const string FirmwareInfoLine = "DB520 V4.1.5 16C";

    /// <summary>Licence query (category command chosen here; the program names none). Always answers unlicensed.</summary>
    public const string LicenseCommand = "M5";

    public const string LicenseReply = """{"licensed":false,"anchor":"VB-0001","class":"P4"}""";

    private readonly ConcurrentDictionary<string, string> _settings = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;

    public HostLink(VirtualControllerCore controller) => Controller = controller;

    public VirtualControllerCore Controller { get; }

    /// <summary>Last data of each legacy command received (e.g. <c>54</c> → display speed).</summary>
    public IReadOnlyDictionary<string, string> Settings => _settings;

    public int Port { get; private set; }

    /// <summary>Transfer commands (schedule, blocks) and uploads over XMODEM: see TransferReceiver.cs and XmodemReceiver.cs.</summary>
    public TransferReceiver Transfer { get; } = new();
    public XmodemReceiver Xmodem { get; } = new();

    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _stop = new CancellationTokenSource();
        _ = AcceptAsync(_listener, _stop.Token);
    }

    public void Stop()
    {
        _stop?.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    public void Dispose() => Stop();

    private async Task AcceptAsync(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop).ConfigureAwait(false); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client, stop);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        var stream = client.GetStream();
        var buffer = new List<byte>();
        var chunk = new byte[4096];
        try
        {
            int n;
            while ((n = await stream.ReadAsync(chunk, stop).ConfigureAwait(false)) > 0)
            {
                buffer.AddRange(chunk.AsSpan(0, n));
                if (Xmodem.IsActive)
                {
                    await stream.WriteAsync(Xmodem.Feed(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buffer)), stop).ConfigureAwait(false);
                    buffer.Clear();
                    continue;
                }
                while (TakeRequest(buffer) is { } request)
                {
                    var reply = Answer(request);
                    await stream.WriteAsync(reply, stop).ConfigureAwait(false);
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // the program closed the link, or the board stops
        }
    }

    /// <summary>Removes and returns the first whole HEX frame or ASCII packet; null while it is still incomplete.</summary>
    private static byte[]? TakeRequest(List<byte> buffer)
    {
        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buffer);
        int hex = span.IndexOf(DleFramer.Start);
        int ascii = span.IndexOf("!["u8);
        int start = hex < 0 ? ascii : ascii < 0 ? hex : Math.Min(hex, ascii);
        if (start < 0)
        {
            buffer.Clear();
            return null;
        }
        int end = start == hex ? span[(start + 1)..].IndexOf(stackalloc byte[] { DleFramer.End, DleFramer.End }) : span[(start + 2)..].IndexOf("!]"u8);
        if (end < 0) return null;
        int stop = start + (start == hex ? 1 : 2) + end + 2;
        var request = span[start..stop].ToArray();
        buffer.RemoveRange(0, stop);
        return request;
    }

    private byte[] Answer(byte[] request) =>
        request[0] == DleFramer.Start ? AnswerHex(request) : AnswerAscii(EncodingConverter.EucKr.GetString(request)[2..^2]);

    private byte[] AnswerHex(byte[] frame)
    {
        var parsed = PacketParser.ParseHex(frame);
        if (parsed is null) return [];                       // a broken frame gets no answer, as on the wire
        if ((Transfer.TryAnswer(parsed.Address, (byte)parsed.Cmd, parsed.Data) ?? Xmodem.TryStart((byte)parsed.Cmd, parsed.Data)) is { } taken)
            return taken;
        byte[] Status(byte s) => PacketBuilder.BuildHex(parsed.Address, HexCommand.StatusResponse, [s]);
        return parsed.Cmd switch
        {
            HexCommand.Echo => PacketBuilder.BuildHex(parsed.Address, HexCommand.Echo, parsed.Data),
            HexCommand.DisplayMessage => Status(Controller.ApplyHexParsed(parsed).Status == ApplyStatus.Ok ? (byte)0x00 : (byte)0x40),
            HexCommand.ReadVersion or HexCommand.ReadVersionV5 =>
                PacketBuilder.BuildHex(parsed.Address, parsed.Cmd, EncodingConverter.ToEucKr(FirmwareInfoLine)),
            var c when Enum.IsDefined(c) => Status(0x00),
            _ => Status(0x10),
        };
    }

    private byte[] AnswerAscii(string inner)
    {
        if (inner.Length < 4 || !byte.TryParse(inner[..2], out byte address)) return [];
        string rest = inner[2..], code = rest[..2], data = rest[2..];
        string body;
        if (rest[0] is '0' or '1' && rest[1] == '/')
        {
            body = AttributeCodeParser.TryParse(rest[1..], out var spec, out _, out _) && Controller.ApplyDisplayMessage(spec).Status == ApplyStatus.Ok
                ? "0" : "F2";
        }
        else if (code == "81") body = "0 " + FirmwareInfoLine;
        else if (char.IsAsciiDigit(code[0]) || code[0] == 'B' && char.IsAsciiDigit(code[1]))
        {
            _settings[code] = data;
            body = "0";
        }
        else
        {
            body = code switch
            {
                "M9" => "0",
                "V3" => """{"play":1}""",
                "V4" => """{"play":0}""",
                LicenseCommand => LicenseReply,
                _ => "F3",
            };
        }
        return PacketBuilder.BuildAscii(address, code, body);
    }
}
