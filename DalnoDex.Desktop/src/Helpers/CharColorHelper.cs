/*
 * Paints each rune of the normalized text with the brush for its color opcode, looked up in
 * EditorData.Colors.
 */
using System;
using System.Linq;
using System.Windows.Media;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Helpers;

public static class CharColorHelper
{
    public static void ApplyToFormattedText(FormattedText formatted, NormalizedCharColors normalized)
    {
        var s = normalized.Text;
        var colors = normalized.Colors;
        var rubyPos = 0;
        var runIndex = 0;
        var runes = s.EnumerateRunes().ToList();

        for (var idx = 0; idx < runes.Count; idx++)
        {
            var rune = runes[idx];
            var uLen = rune.Utf16SequenceLength;
            // Colors are indexed per UTF-16 unit, so a surrogate pair uses its first unit's entry;
            // when colors runs out, opcode 1 is used.
            var opcode = runIndex < colors.Length ? Math.Clamp(colors[runIndex], 0, 15) : 1;
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(EditorData.Colors[opcode].HexRgb));
            formatted.SetForegroundBrush(brush, rubyPos, uLen);
            runIndex += uLen;
            rubyPos += uLen;
            // The target text holds one extra unit between runes, so its position advances by one
            // more except after the last rune.
            if (idx < runes.Count - 1)
                rubyPos++;
        }
    }
}
