namespace DibdProtocol.Protocol;

/// <summary>
/// dbNet V2 frame: <c>DB | cmd | seq | len (u16 LE) | payload | CRC (u16 LE)</c>. 0xDB is the version byte (anything else is a
/// V1 packet); the CRC is CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF) over every byte before it (chosen: the program shows only that there is a CRC).
/// </summary>
public static class DibdNetV2Framer
{
    public const byte Version = 0xDB;
    public const int Overhead = 7;

    public static byte[] Frame(DibdNetV2Command cmd, byte seq, byte[] payload)
    {
        payload ??= [];
        if (payload.Length > ushort.MaxValue) throw new ArgumentException("payload가 너무 깁니다.", nameof(payload));
        var frame = new byte[Overhead + payload.Length];
        frame[0] = Version;
        frame[1] = (byte)cmd;
        frame[2] = seq;
        frame[3] = (byte)payload.Length;
        frame[4] = (byte)(payload.Length >> 8);
        payload.CopyTo(frame, 5);
        ushort crc = Crc16(frame.AsSpan(0, frame.Length - 2));
        frame[^2] = (byte)crc;
        frame[^1] = (byte)(crc >> 8);
        return frame;
    }

    /// <summary>False for a wrong version byte, a length that does not match the frame, or a bad CRC.</summary>
    public static bool TryDeframe(byte[] raw, out DibdNetV2Command cmd, out byte seq, out byte[] payload)
    {
        cmd = 0;
        seq = 0;
        payload = [];
        if (raw is null || raw.Length < Overhead || raw[0] != Version) return false;
        int len = raw[3] | (raw[4] << 8);
        if (len + Overhead != raw.Length) return false;
        ushort crc = (ushort)(raw[^2] | (raw[^1] << 8));
        if (Crc16(raw.AsSpan(0, raw.Length - 2)) != crc) return false;
        cmd = (DibdNetV2Command)raw[1];
        seq = raw[2];
        payload = raw.AsSpan(5, len).ToArray();
        return true;
    }

    internal static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
}
