using System.Text;
using DibdProtocol.Codec;

namespace DibdProtocol.Protocol;

/// <summary>
/// ASCII packets <c>![AA{msgType}{data}!]</c>: AA = the RS485 address as two decimal digits (00 when unused), msgType = the
/// command as given — one character for messages (<c>0</c> realtime, <c>1</c> page), two for commands, both the legacy numeric
/// ones (<c>30</c>, <c>B5</c>) and the category ones (<c>H8</c>, <c>P0</c>, whose data may be a JSON body). No BCC is appended.
/// </summary>
public static partial class PacketBuilder
{
    public const string AsciiStart = "![";
    public const string AsciiEnd = "!]";

    /// <summary>The packet as text (for logs and the program's packet boxes).</summary>
    public static string BuildAsciiText(byte address, string msgType, string data)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(address, (byte)99);
        return $"{AsciiStart}{address:D2}{msgType}{data}{AsciiEnd}";
    }

    /// <summary>The packet's bytes, all of it in EUC-KR (code page 949).</summary>
    public static byte[] BuildAscii(byte address, string msgType, string data) =>
        EncodingConverter.ToEucKr(BuildAsciiText(address, msgType, data ?? string.Empty));

    /// <summary>A packet whose text part is already encoded (UTF-16BE / UTF-8 messages): ASCII head and attributes, the text bytes, then <c>!]</c>.</summary>
    public static byte[] BuildAscii(byte address, string msgType, string attributes, ReadOnlySpan<byte> text)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(address, (byte)99);
        byte[] head = Encoding.ASCII.GetBytes($"{AsciiStart}{address:D2}{msgType}{attributes}");
        var packet = new byte[head.Length + text.Length + AsciiEnd.Length];
        head.CopyTo(packet, 0);
        text.CopyTo(packet.AsSpan(head.Length));
        Encoding.ASCII.GetBytes(AsciiEnd).CopyTo(packet, head.Length + text.Length);
        return packet;
    }
}
