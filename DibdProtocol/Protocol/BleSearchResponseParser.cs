using DibdProtocol.Codec;

namespace DibdProtocol.Protocol;

/// <summary>
/// Reads the 57-byte SEARCH reply (chosen layout, the callers only show its minimum length):
/// <c>![DIBD BLE R</c> (12) + mode (1) + name (24, code page 949, NUL/space padded) + password (18, same) + <c>!]</c>.
/// Bytes before the reply (echo, noise) are skipped.
/// </summary>
public static class BleSearchResponseParser
{
    public const string Tag = BleCommandBuilder.Prefix + "R";
    public const int NameLength = 24;
    public const int PasswordLength = 18;
    public const int Length = 12 + 1 + NameLength + PasswordLength + 2;

    public static bool TryParse(byte[] response, out BleSearchResult parsed)
    {
        parsed = new BleSearchResult(0, "", "");
        if (response is null) return false;
        byte[] tag = EncodingConverter.EucKr.GetBytes(Tag);
        int at = response.AsSpan().IndexOf(tag);
        if (at < 0 || response.Length - at < Length) return false;
        var r = response.AsSpan(at + tag.Length, Length - tag.Length);
        if (r[^2] != (byte)'!' || r[^1] != (byte)']') return false;
        parsed = new BleSearchResult(r[0], Field(r.Slice(1, NameLength)), Field(r.Slice(1 + NameLength, PasswordLength)));
        return true;
    }

    private static string Field(ReadOnlySpan<byte> bytes) =>
        EncodingConverter.EucKr.GetString(bytes).TrimEnd('\0', ' ');
}
