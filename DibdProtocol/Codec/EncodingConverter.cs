using System.Text;

namespace DibdProtocol.Codec;

/// <summary>Text encodings of the board (EUC-KR, UTF-16BE, UTF-8) and a hex dump for logs.</summary>
public static class EncodingConverter
{
    static EncodingConverter() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Code page 949, the superset of EUC-KR that holds every Hangul syllable (as the HEX payload uses).</summary>
    public static Encoding EucKr => Encoding.GetEncoding(949);

    public static byte[] ToEucKr(string text) => EucKr.GetBytes(text ?? string.Empty);

    /// <summary>Big-endian UTF-16, no byte-order mark.</summary>
    public static byte[] ToUtf16Be(string text) => Encoding.BigEndianUnicode.GetBytes(text ?? string.Empty);

    /// <summary>UTF-8, no byte-order mark.</summary>
    public static byte[] ToUtf8(string text) => Encoding.UTF8.GetBytes(text ?? string.Empty);

    /// <summary>Upper-case hex, one space between bytes: <c>94 00 63</c>.</summary>
    public static string BytesToHex(byte[] data) => BitConverter.ToString(data ?? []).Replace('-', ' ');
}
