namespace DibdProtocol.Codec;

/// <summary>
/// Classifies the body of an ASCII write reply (<c>(Result + Data).Trim()</c>).
/// <list type="bullet">
/// <item>Success: the ACK byte (0x11) at the start, <c>0</c>, <c>O</c>, <c>OK</c>, or — on a serial link — an empty body
/// (the board's empty <c>E?</c> reply after the ACK).</item>
/// <item>Failure: the NAK byte (0x15) at the start, or <c>F</c> + digits other than 3 (<c>F1</c>, <c>F2</c>).</item>
/// <item>Unsupported: <c>F3</c>. RejectedAuth: a bare <c>F</c>. Anything else: Unknown.</item>
/// </list>
/// </summary>
public static class AsciiAck
{
    public const byte AckByte = 0x11;
    public const byte NakByte = 0x15;

    /// <summary>Serial link: an empty body is the success reply.</summary>
    public static AsciiAckKind Classify(string? body, out string? detail) => ClassifyCore(body, emptyIsAck: true, out detail);

    /// <summary>
    /// Network link: the reply may come back empty when it was lost or echoed, so an empty body proves nothing (Unknown);
    /// only an explicit token counts.
    /// </summary>
    public static AsciiAckKind ClassifyNetwork(string? body, out string? detail) => ClassifyCore(body, emptyIsAck: false, out detail);

    private static AsciiAckKind ClassifyCore(string? body, bool emptyIsAck, out string? detail)
    {
        var s = (body ?? string.Empty).Trim();
        detail = null;
        if (s.Length == 0) return emptyIsAck ? AsciiAckKind.Success : AsciiAckKind.Unknown;
        if (s[0] == (char)AckByte)
        {
            detail = s[1..];
            return AsciiAckKind.Success;
        }
        if (s[0] == (char)NakByte)
        {
            detail = s[1..];
            return AsciiAckKind.Failure;
        }
        if (s is "0" or "O" or "OK") return AsciiAckKind.Success;
        detail = s;
        if (s == "F") return AsciiAckKind.RejectedAuth;
        if (s == "F3") return AsciiAckKind.Unsupported;
        if (s.Length > 1 && s[0] == 'F' && s.Skip(1).All(char.IsAsciiDigit)) return AsciiAckKind.Failure;
        return AsciiAckKind.Unknown;
    }
}
