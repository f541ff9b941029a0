namespace DibdProtocol.Codec;

/// <summary>
/// Serial framing of hex commands: <c>FE LL LL AA CC dat… CHK FF FF</c>.
/// <list type="bullet">
/// <item><c>FE</c> opens a frame; <c>FF FF</c> closes it (the inner terminator checked on receive).</item>
/// <item><c>LL LL</c>: little-endian count of the bytes from <c>AA</c> to the last data byte.</item>
/// <item><c>AA</c>: RS485 address (0 when unused); <c>CC</c>: command byte.</item>
/// <item><c>CHK</c>: low byte of the sum of <c>LL LL AA CC dat…</c>.</item>
/// <item>Between the markers, <c>FE</c>, <c>FF</c> and <c>DLE</c> (0x10) are sent as <c>DLE</c>, <c>b ^ 0x20</c>.</item>
/// </list>
/// The constants sit here only, so they can be matched to a board's firmware in one place.
/// </summary>
public static class DleFramer
{
    public const byte Start = 0xFE;
    public const byte End = 0xFF;
    public const byte Dle = 0x10;
    private const byte EscapeXor = 0x20;

    /// <summary>Builds the unescaped packet <c>LL LL AA CC dat… CHK</c> and escapes it into a wire frame.</summary>
    public static byte[] Frame(byte address, byte cmd, ReadOnlySpan<byte> data)
    {
        int len = data.Length + 2;
        var packet = new byte[len + 3];
        packet[0] = (byte)(len & 0xFF);
        packet[1] = (byte)(len >> 8);
        packet[2] = address;
        packet[3] = cmd;
        data.CopyTo(packet.AsSpan(4));
        packet[^1] = Checksum(packet.AsSpan(0, packet.Length - 1));
        return EscapeForSerial(packet);
    }

    /// <summary>Wraps an unescaped packet in the start and end markers, escaping the marker and DLE bytes inside it.</summary>
    public static byte[] EscapeForSerial(ReadOnlySpan<byte> packet)
    {
        var list = new List<byte>(packet.Length + 8) { Start };
        foreach (byte b in packet)
        {
            if (b is Start or End or Dle)
            {
                list.Add(Dle);
                list.Add((byte)(b ^ EscapeXor));
            }
            else
            {
                list.Add(b);
            }
        }
        list.Add(End);
        list.Add(End);
        return list.ToArray();
    }

    /// <summary>Checks the markers, escaping, length and checksum of one frame and returns its parts.</summary>
    public static bool TryDeframe(ReadOnlySpan<byte> frame, out byte address, out byte cmd, out byte[] data)
    {
        address = 0;
        cmd = 0;
        data = [];
        int start = frame.IndexOf(Start);
        if (start < 0) return false;
        var packet = new List<byte>(frame.Length);
        int i = start + 1;
        bool closed = false;
        while (i < frame.Length)
        {
            byte b = frame[i];
            if (b == End)
            {
                closed = i + 1 < frame.Length && frame[i + 1] == End;
                break;
            }
            if (b == Start) return false;
            if (b == Dle)
            {
                if (i + 1 >= frame.Length) return false;
                packet.Add((byte)(frame[i + 1] ^ EscapeXor));
                i += 2;
                continue;
            }
            packet.Add(b);
            i++;
        }
        if (!closed || packet.Count < 5) return false;
        int len = packet[0] | (packet[1] << 8);
        if (len < 2 || len + 3 != packet.Count) return false;
        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(packet);
        if (Checksum(span[..^1]) != span[^1]) return false;
        address = span[2];
        cmd = span[3];
        data = span.Slice(4, len - 2).ToArray();
        return true;
    }

    /// <summary>True when <paramref name="buffer"/> holds a start marker followed by the closing <c>FF FF</c>.</summary>
    public static bool IsFrameComplete(ReadOnlySpan<byte> buffer, int length)
    {
        var span = buffer[..Math.Min(length, buffer.Length)];
        int start = span.IndexOf(Start);
        if (start < 0) return false;
        return span[(start + 1)..].IndexOf(stackalloc byte[] { End, End }) >= 0;
    }

    private static byte Checksum(ReadOnlySpan<byte> bytes)
    {
        int sum = 0;
        foreach (byte b in bytes) sum += b;
        return (byte)sum;
    }
}
