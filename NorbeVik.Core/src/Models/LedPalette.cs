/*
 * Maps integer color codes to single bytes packed by RgbConverter.PackRgb332. It uses two tables
 * built once at type initialization. One has 16 entries taken from fixed hex colors. The other has
 * 64 entries built from four levels per channel.
 */
using System.Collections.Immutable;
using DibdProtocol.Image;

namespace NorbeVik.Core.Models;

public static class LedPalette
{
    private static readonly string[] TextColorHex =
    {
        "#000000", "#FF0000", "#00FF00", "#FFFF00",
        "#0000FF", "#FF00FF", "#00FFFF", "#FFFFFF",
        "#8B4513", "#FF6347", "#FFA500", "#FFD700",
        "#ADFF2F", "#8A2BE2", "#EE82EE", "#C71585"
    };

    public static ImmutableArray<byte> Rgb332Table { get; } = BuildTable();

    public static ImmutableArray<byte> K64Rgb332Table { get; } = BuildK64Table();

    public static byte ToRgb332(int code)
    {
        // Codes 256 to 319 index the 64-entry table by their low six bits, e.g. 300 & 0x3F = 44.
        // Every other code, including negatives, uses only its low four bits, so 17 maps like 1.
        if (code >= 256 && code <= 319)
        {
            return K64Rgb332Table[code & 0x3F];
        }

        return Rgb332Table[code & 0x0F];
    }

    private static ImmutableArray<byte> BuildTable()
    {
        var values = new byte[TextColorHex.Length];
        for (var i = 0; i < TextColorHex.Length; i += 1)
        {
            var (r, g, b) = ParseHexRgb(TextColorHex[i]);
            values[i] = RgbConverter.PackRgb332(r, g, b);
        }

        return ImmutableArray.Create(values);
    }

    private static ImmutableArray<byte> BuildK64Table()
    {
        var values = new byte[64];
        ReadOnlySpan<byte> levels = [0x00, 0x55, 0xAA, 0xFF];

        for (var i = 0; i < values.Length; i += 1)
        {
            // Red varies fastest, then green, then blue. Example: index 44 gives r = levels[0] =
            // 0x00, g = levels[11 % 4 = 3] = 0xFF, b = levels[2] = 0xAA.
            var r = levels[i % 4];
            var g = levels[(i / 4) % 4];
            var b = levels[i / 16];
            values[i] = RgbConverter.PackRgb332(r, g, b);
        }

        return ImmutableArray.Create(values);
    }

    private static (byte R, byte G, byte B) ParseHexRgb(string hexRgb)
    {
        // Skips the leading '#' and parses three two-digit hex pairs, so each entry must keep the
        // seven-character form.
        var span = hexRgb.AsSpan(1);
        var r = byte.Parse(span[..2], System.Globalization.NumberStyles.HexNumber);
        var g = byte.Parse(span.Slice(2, 2), System.Globalization.NumberStyles.HexNumber);
        var b = byte.Parse(span.Slice(4, 2), System.Globalization.NumberStyles.HexNumber);
        return (r, g, b);
    }
}
