using System.Text;
using DibdProtocol.Model;

namespace DibdProtocol.Protocol;

/// <summary>
/// Payload of <see cref="HexCommand.DisplayMessage"/> (also the body of <see cref="HexCommand.PageMessage"/>):
/// <c>[0..15]</c> the header bytes in <see cref="DisplayMessageHeader"/> order, except byte 8 which carries
/// <see cref="DisplayMessageSpec.FontGroup"/>; <c>[16]</c> colour byte <c>DefaultFg | DefaultBg &lt;&lt; 4</c>;
/// <c>[17..]</c> the text in the header's <see cref="CharCode"/>.
/// When the run has per-character colours, the text is <see cref="NormalizedCharColors.Text"/> and each change of colour is
/// written in the text as a mark <c>ESC</c> (U+001B) plus three upper-case hex digits of the colour code (chosen layout:
/// the callers show none; the marks survive every encoding and <see cref="PacketParser.TryParseDisplayMessagePayload"/> reads them back).
/// </summary>
public static class MessagePayloadBuilder
{
    public const int HeaderLength = 16;
    public const int TextOffset = 17;
    internal const char ColorMark = '\u001B';

    public static byte[] Build(DisplayMessageSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var h = spec.Header;
        var run = spec.Run;
        byte[] text = TextEncoding(h.CharCode, strict: false).GetBytes(MarkedText(run));
        var payload = new byte[TextOffset + text.Length];
        payload[0] = h.MessageType;
        payload[1] = h.Section;
        payload[2] = h.Countdown;
        payload[3] = h.ApplyDisplay;
        payload[4] = (byte)h.CharCode;
        payload[5] = h.FontLevel;
        payload[6] = h.EnterEffect;
        payload[7] = h.ExitEffect;
        payload[8] = (byte)spec.FontGroup;
        payload[9] = h.EnterSpeed;
        payload[10] = h.EffectTime;
        payload[11] = h.StartX;
        payload[12] = h.StartY;
        payload[13] = h.EndX;
        payload[14] = h.EndY;
        payload[15] = h.BackgroundImage;
        payload[HeaderLength] = (byte)((run.DefaultFg & 0x0F) | (run.DefaultBg << 4));
        text.CopyTo(payload, TextOffset);
        return payload;
    }

    private static string MarkedText(TextRun run)
    {
        if (run.CharColors is not { } cc) return run.Text ?? string.Empty;
        var sb = new StringBuilder(cc.Text.Length * 5);
        int last = -1;
        for (int i = 0; i < cc.Text.Length; i++)
        {
            char c = cc.Text[i];
            int color = i < cc.Colors.Length ? cc.Colors[i] : cc.Colors.Length > 0 ? cc.Colors[^1] : run.DefaultFg;
            // A low surrogate keeps the colour of its pair, so the mark never splits a pair.
            if (color != last && !char.IsLowSurrogate(c))
            {
                sb.Append(ColorMark).Append((color & 0xFFF).ToString("X3"));
                last = color;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>0 = EUC-KR (code page 949, which holds every Hangul syllable), 1 = UTF-16BE, 2 and 3 = UTF-8.</summary>
    internal static Encoding TextEncoding(CharCode code, bool strict)
    {
        var fallbackEnc = strict ? EncoderFallback.ExceptionFallback : EncoderFallback.ReplacementFallback;
        var fallbackDec = strict ? DecoderFallback.ExceptionFallback : DecoderFallback.ReplacementFallback;
        return code switch
        {
            CharCode.EucKr => Encoding.GetEncoding(949, fallbackEnc, fallbackDec),
            CharCode.Utf16Be => new UnicodeEncoding(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: strict),
            _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: strict),
        };
    }

    static MessagePayloadBuilder() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
}
