using DibdProtocol.Codec;

namespace DibdProtocol.Protocol;

public static partial class PacketParser
{
    /// <summary>
    /// The first ASCII packet <c>![AA TT body!]</c> in <paramref name="response"/> (bytes before it, such as the ACK byte
    /// 0x11, are skipped), or null when there is none or it is shorter than address and type. Decoded as EUC-KR.
    /// </summary>
    public static AsciiParsedResponse? ParseAscii(byte[] response)
    {
        if (response is null || response.Length == 0) return null;
        string s = EncodingConverter.EucKr.GetString(response);
        int start = s.IndexOf(PacketBuilder.AsciiStart, StringComparison.Ordinal);
        if (start < 0) return null;
        int end = s.IndexOf(PacketBuilder.AsciiEnd, start + PacketBuilder.AsciiStart.Length, StringComparison.Ordinal);
        if (end < 0) return null;
        string inner = s[(start + PacketBuilder.AsciiStart.Length)..end];
        if (inner.Length < 4 || !char.IsAsciiDigit(inner[0]) || !char.IsAsciiDigit(inner[1])) return null;
        string body = inner[4..];
        return new AsciiParsedResponse(inner[2..4], body.Length > 0 ? body[..1] : string.Empty, body.Length > 1 ? body[1..] : string.Empty);
    }
}
