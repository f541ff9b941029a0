using System.Text;
using DibdProtocol.Model;

namespace DibdProtocol.Protocol;

/// <summary>
/// ASCII message body: attributes, then the text. The caller wraps it as <c>![00{msgType}{body}!]</c>.
/// Attributes, always all of them and in this order (digits zero-padded, values above the field clamped):
/// <c>/Ppp ss</c> page index, section; <c>/Drr aa</c> repeat code, apply-display; <c>/Fcc ff</c> char code, font level;
/// <c>/Eee xx</c> enter, exit effect; <c>/Sss hh</c> speed, hold code; <c>/Xsx ex</c>; <c>/Ysy ey</c>; <c>/Bbbb</c> background image;
/// <c>/Cc</c> text colour; <c>/Gg</c> background (mode); <c>/Tt</c> font group — always last.
/// Per-character colours are written in the text as <c>/Cc</c> (codes 0..7) or <c>/Kkk</c> (codes 256..319) where the colour changes.
/// </summary>
public static class AttributeCodeBuilder
{
    /// <summary>Attributes and text: <c>Build(spec) == BuildAttributes(spec) + text</c>.</summary>
    public static string Build(DisplayMessageSpec spec) => BuildAttributes(spec) + BuildText(spec);

    public static string BuildAttributes(DisplayMessageSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var h = spec.Header;
        // Page messages carry MessageType = page index + 1; realtime (0) and page 1 (1) both write index 00.
        int page = h.MessageType >= 2 ? h.MessageType - 1 : 0;
        var sb = new StringBuilder(48);
        Pair(sb, 'P', page, h.Section);
        Pair(sb, 'D', RepeatToAscii(h.Countdown), h.ApplyDisplay);
        Pair(sb, 'F', (int)h.CharCode, h.FontLevel);
        Pair(sb, 'E', h.EnterEffect, h.ExitEffect);
        Pair(sb, 'S', h.EnterSpeed, h.EffectTime);
        Pair(sb, 'X', h.StartX, h.EndX);
        Pair(sb, 'Y', h.StartY, h.EndY);
        sb.Append("/B").Append(Math.Min((int)h.BackgroundImage, 999).ToString("D3"));
        sb.Append("/C").Append(spec.Run.DefaultFg & 7);
        sb.Append("/G").Append(spec.Run.DefaultBg & 7);
        sb.Append("/T").Append(Math.Min((int)spec.FontGroup, 9));
        return sb.ToString();
    }

    private static string BuildText(DisplayMessageSpec spec)
    {
        var run = spec.Run;
        if (run.CharColors is not { } cc) return run.Text ?? string.Empty;
        var sb = new StringBuilder(cc.Text.Length * 2);
        string current = ColorCode(run.DefaultFg & 7);
        for (int i = 0; i < cc.Text.Length; i++)
        {
            char c = cc.Text[i];
            int color = i < cc.Colors.Length ? cc.Colors[i] : run.DefaultFg;
            string code = ColorCode(color);
            if (code != current && !char.IsLowSurrogate(c))
            {
                sb.Append(code);
                current = code;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// <c>/Kkk</c> for the 64-colour codes 256..319, else <c>/Cc</c>. ASCII has eight text colours, so codes 8..15 are
    /// written as their low three bits (chosen: the callers show no other form).
    /// </summary>
    internal static string ColorCode(int color) =>
        color is >= 0x100 and <= 0x13F ? "/K" + (color - 0x100).ToString("D2") : "/C" + (color & 7);

    /// <summary>Repeat count → ASCII code: 0, 1..9 as is, tens 10..90 as 10..18 (rounded down), 99 = endless.</summary>
    internal static int RepeatToAscii(byte count) => count switch
    {
        <= 9 => count,
        99 => 99,
        _ => Math.Min(count / 10, 9) + 9,
    };

    private static void Pair(StringBuilder sb, char letter, int a, int b) =>
        sb.Append('/').Append(letter).Append(Math.Clamp(a, 0, 99).ToString("D2")).Append(Math.Clamp(b, 0, 99).ToString("D2"));
}
