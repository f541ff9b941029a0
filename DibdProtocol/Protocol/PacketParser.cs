/*
 * Turns received bytes back into protocol values: ParseHex unwraps one DLE frame into address,
 * command and data, and TryParseDisplayMessagePayload reverses MessagePayloadBuilder.Build. The
 * payload parser checks the length and the range bytes first, then decodes the text strictly in
 * the header's encoding. TryUnmark then strips the colour marks into one colour per character.
 * Every rejection goes through Fail, so the error code is always set along with the false result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using DibdProtocol.Codec;
using DibdProtocol.Model;

namespace DibdProtocol.Protocol;

/// <summary>Parses wire frames and payloads. Other members live in other files of this partial class.</summary>
public static partial class PacketParser
{
    /// <summary>One HEX frame received from the board, or null when it is not a whole, valid frame.</summary>
    public static HexParsedResponse? ParseHex(byte[] response)
    {
        if (response is null || !DleFramer.TryDeframe(response, out byte address, out byte cmd, out byte[] data))
            return null;
        // The cast keeps any command byte, so a value with no HexCommand name comes through as a
        // plain number.
        return new HexParsedResponse(address, (HexCommand)cmd, data);
    }

    /// <summary>Reads a payload in the layout of <see cref="MessagePayloadBuilder.Build"/>.</summary>
    public static bool TryParseDisplayMessagePayload(
        ReadOnlySpan<byte> data, [NotNullWhen(true)] out DisplayMessageSpec? spec, out ParseError error)
    {
        spec = null;
        if (data.Length < MessagePayloadBuilder.TextOffset) return Fail(ParseError.TooShort, out error);
        // Bytes 1, 4 and 8 are checked before use because byte 4 picks the decoder and byte 8
        // becomes a FontGroup; 2 and 3 in byte 4 both decode as UTF-8.
        if (data[1] > 3) return Fail(ParseError.BadSection, out error);
        if (data[4] > 3) return Fail(ParseError.BadCharCode, out error);
        if (data[8] > 3) return Fail(ParseError.BadFontGroup, out error);

        var charCode = (CharCode)data[4];
        string marked;
        try
        {
            // Strict decoding throws on an invalid byte sequence instead of inserting replacement
            // characters, so corrupt text is reported as BadText.
            marked = MessagePayloadBuilder.TextEncoding(charCode, strict: true).GetString(data[MessagePayloadBuilder.TextOffset..]);
        }
        catch (DecoderFallbackException)
        {
            return Fail(ParseError.BadText, out error);
        }

        // The colour byte keeps foreground in the low nibble and background in the high one: 0x3A
        // gives fg 10 and bg 3.
        byte fg = (byte)(data[MessagePayloadBuilder.HeaderLength] & 0x0F);
        byte bg = (byte)(data[MessagePayloadBuilder.HeaderLength] >> 4);
        if (!TryUnmark(marked, fg, out string text, out int[]? colors)) return Fail(ParseError.BadText, out error);

        var header = new DisplayMessageHeader(data[0], data[1], data[2], data[3], charCode, data[5], data[6], data[7],
            data[8], data[9], data[10], data[11], data[12], data[13], data[14], data[15]);
        NormalizedCharColors? charColors = colors is null ? null : new NormalizedCharColors(text, colors);
        spec = new DisplayMessageSpec(header, new TextRun(text, charColors, fg, bg), (FontGroup)data[8]);
        error = ParseError.None;
        return true;
    }

    /// <summary>Strips the colour marks; <paramref name="colors"/> stays null when the text has none.</summary>
    private static bool TryUnmark(string marked, byte defaultFg, out string text, out int[]? colors)
    {
        colors = null;
        text = marked;
        if (marked.IndexOf(MessagePayloadBuilder.ColorMark) < 0) return true;
        var sb = new StringBuilder(marked.Length);
        var list = new List<int>(marked.Length);
        int current = defaultFg;
        for (int i = 0; i < marked.Length; i++)
        {
            if (marked[i] != MessagePayloadBuilder.ColorMark)
            {
                sb.Append(marked[i]);
                list.Add(current);
                continue;
            }
            // A mark needs three hex digits after it. For ESC,'0','0','A','H','i' the mark reads
            // 0x00A, i moves onto the last digit, and H and i both get colour 10; characters
            // before the first mark keep defaultFg.
            if (i + 3 >= marked.Length || !int.TryParse(marked.AsSpan(i + 1, 3), System.Globalization.NumberStyles.AllowHexSpecifier, null, out current))
                return false;
            i += 3;
        }
        text = sb.ToString();
        colors = list.ToArray();
        return true;
    }

    private static bool Fail(ParseError e, out ParseError error)
    {
        error = e;
        return false;
    }
}
