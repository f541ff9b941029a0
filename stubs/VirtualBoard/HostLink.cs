// Part of the stand-in board (see VirtualBoard.cs): its host link — the TCP port the program's "TCP" connection
// talks to — on 127.0.0.1 only. It answers HEX frames and ASCII packets the way DibdProtocol's parser reads them;
// the MQTT side (MqttLink.cs) hands its requests to the same handler (HostLink.Receive).
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using DibdProtocol.Codec;
using DibdProtocol.Protocol;
using NorbeVik.Core;

namespace DalnoDex.Stubs;

/// <summary>
/// Replies, one per request:
/// <list type="bullet">
/// <item>HEX (<c>FE … FF FF</c>): Echo → the same payload back; DisplayMessage → applied to <see cref="Controller"/>,
/// status 0x00 (0x40 when the payload does not parse); transfer data and upload starts → TransferReceiver / XmodemReceiver;
/// reads (version line, time, CdS) → answered from <see cref="State"/>; any other known command → kept, status 0x00;
/// an unknown command byte → status 0x10.</item>
/// <item>ASCII (<c>![AA…!]</c>), replied as <c>![AA{first two characters}{body}!]</c>: info text (<c>1/P00…</c>) → kept per
/// section (<c>F2</c> past its four); messages (<c>0/…</c>, <c>1/…</c>) → applied to <see cref="Controller"/>, <c>0</c>; commands → <see cref="BoardState"/>
/// (writes kept, reads answered from it; category commands <c>F3</c> on an older firmware line).</item>
/// </list>
/// </summary>
public sealed class HostLink : IDisposable
{
    private readonly object _gate = new();
    private readonly Func<string, bool> _holdsMedia;
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;

    /// <param name="holdsMedia">Whether the board's DCV2 store holds a media id (what V3 may play).</param>
    public HostLink(VirtualControllerCore controller, Func<string, bool>? holdsMedia = null)
    {
        Controller = controller;
        _holdsMedia = holdsMedia ?? (_ => false);
        Xmodem.Completed = State.Uploaded;
    }

    public VirtualControllerCore Controller { get; }

    /// <summary>What the board holds and its reads answer from.</summary>
    public BoardState State { get; } = new();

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
        var pending = new List<byte>();
        var chunk = new byte[4096];
        try
        {
            int n;
            while ((n = await stream.ReadAsync(chunk, stop).ConfigureAwait(false)) > 0)
            {
                var reply = Receive(pending, chunk.AsSpan(0, n));
                if (reply.Length > 0) await stream.WriteAsync(reply, stop).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // the program closed the link, or the board stops
        }
    }

    /// <summary>
    /// The replies to bytes received on one connection (TCP or MQTT): answers each whole request, or feeds an upload in
    /// progress to <see cref="Xmodem"/>. <paramref name="pending"/> keeps what is not whole yet, for the next call.
    /// </summary>
    public byte[] Receive(List<byte> pending, ReadOnlySpan<byte> bytes)
    {
        pending.AddRange(bytes);
        lock (_gate)                                           // one board: TCP and MQTT requests take turns
        {
            if (Xmodem.IsActive)
            {
                var acks = Xmodem.Feed(CollectionsMarshal.AsSpan(pending));
                pending.Clear();
                return acks;
            }
            var replies = new List<byte>();
            while (TakeRequest(pending) is { } request)
            {
                try { replies.AddRange(Answer(request)); }
                catch (Exception e) when (e is FormatException or OverflowException or InvalidOperationException
                                              or ArgumentException or System.Text.Json.JsonException)
                {
                    replies.AddRange(BadData(request));            // data the board cannot read: refused, not a crash
                }
            }
            return replies.ToArray();
        }
    }

    /// <summary>Removes and returns the first whole HEX frame or ASCII packet; null while it is still incomplete.</summary>
    private static byte[]? TakeRequest(List<byte> buffer)
    {
        var span = CollectionsMarshal.AsSpan(buffer);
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

    private static byte[] BadData(byte[] request)
    {
        if (request[0] != DleFramer.Start)
        {
            var inner = EncodingConverter.EucKr.GetString(request)[2..^2];
            return byte.TryParse(inner[..2], out byte a) ? PacketBuilder.BuildAscii(a, inner[2..4], "F1") : [];
        }
        return PacketParser.ParseHex(request) is { } p ? PacketBuilder.BuildHex(p.Address, HexCommand.StatusResponse, [0x40]) : [];
    }

    private byte[] AnswerHex(byte[] frame)
    {
        var parsed = PacketParser.ParseHex(frame);
        if (parsed is null) return [];                       // a broken frame gets no answer, as on the wire
        if (parsed.Cmd is HexCommand.InfoMessage or HexCommand.SetScreenSize)  // transfer data the board also keeps: info text, screen size
            State.AnswerHex(parsed.Cmd, parsed.Data);
        if ((Transfer.TryAnswer(parsed.Address, (byte)parsed.Cmd, parsed.Data) ?? Xmodem.TryStart((byte)parsed.Cmd, parsed.Data)) is { } taken)
            return taken;
        byte[] Status(byte s) => PacketBuilder.BuildHex(parsed.Address, HexCommand.StatusResponse, [s]);
        return parsed.Cmd switch
        {
            HexCommand.Echo => PacketBuilder.BuildHex(parsed.Address, HexCommand.Echo, parsed.Data),
            HexCommand.DisplayMessage => Status(Controller.ApplyHexParsed(parsed).Status == ApplyStatus.Ok ? (byte)0x00 : (byte)0x40),
            var c when Enum.IsDefined(c) => State.AnswerHex(c, parsed.Data) is { } data ? PacketBuilder.BuildHex(parsed.Address, c, data) : Status(0x00),
            _ => Status(0x10),
        };
    }

    private byte[] AnswerAscii(string inner)
    {
        if (inner.Length < 4 || !byte.TryParse(inner[..2], out byte address)) return [];
        string rest = inner[2..], code = rest[..2], data = rest[2..];
        string body;
        if (State.TryKeepInfoText(rest) is { } kept) body = kept ? "0" : "F2";
        else if (rest[0] is '0' or '1' && rest[1] == '/')
        {
            body = AttributeCodeParser.TryParse(rest[1..], out var spec, out _, out _) && Controller.ApplyDisplayMessage(spec).Status == ApplyStatus.Ok
                ? "0" : "F2";
        }
        else body = State.AnswerAscii(code, data, _holdsMedia);
        return PacketBuilder.BuildAscii(address, code, body);
    }
}
