using DibdProtocol.Image;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using NorbeVik.Core.Rendering;

namespace NorbeVik.Core.Tests;

/// <summary>Small .fnt fonts made in code, and message specs for the tests.</summary>
internal static class Fx
{
    /// <summary>A .fnt file (FntRenderer's layout) whose glyphs are solid blocks one pixel narrower than the cell; blank codes stay empty.</summary>
    public static byte[] Font(int w, int h, int first, int count, Func<int, bool>? blank = null)
    {
        // Rows are padded to whole bytes: 8 px takes 1 byte per row, 16 px takes 2.
        int rowBytes = (w + 7) / 8;
        var f = new byte[FntRenderer.HeaderLength + count * rowBytes * h];
        // Header: width, height, then first code and glyph count, each as two little-endian bytes.
        f[0] = (byte)w; f[1] = (byte)h; f[2] = (byte)first; f[3] = (byte)(first >> 8); f[4] = (byte)count; f[5] = (byte)(count >> 8);
        for (int g = 0; g < count; g++)
        {
            if (blank?.Invoke(first + g) == true) continue;
            // Pixels are set MSB first (x = 0 is 0x80). Glyph g starts at HeaderLength +
            // g·h·rowBytes.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w - 1; x++)
                    f[FntRenderer.HeaderLength + (g * h + y) * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
        }
        return f;
    }

    /// <summary>ENG 8×8 (ASCII 0x20..0x7F, space blank) and KOR 16×8 ('가'..'갃'): at 16 px an ASCII cell is 16 wide, a syllable 32.</summary>
    public static FntRenderer Renderer()
    {
        var r = new FntRenderer();
        // 96 ASCII glyphs from 0x20 with space left blank, and 4 Hangul glyphs from U+AC00.
        r.LoadFonts(Font(8, 8, 0x20, 96, c => c == ' '), Font(16, 8, 0xAC00, 4));
        return r;
    }

    public static readonly FontGroupRenderers Group0Only = new(Renderer());

    /// <summary>Font-size code 3 = 16 px, speed 0 (8 px a frame), colours fg on black.</summary>
    public static DisplayMessageSpec Spec(string text, byte section = 0, byte effectIn = 1, byte effectOut = 0, byte fg = 1,
        FontGroup group = FontGroup.Group0, byte x0 = 0, byte x1 = 0, NormalizedCharColors? colors = null, CharCode code = CharCode.EucKr) =>
        new(new DisplayMessageHeader(0, section, 99, 1, code, 3, effectIn, effectOut, 0, 0, 4, x0, 0, x1, 0, 0),
            new TextRun(text, colors, fg, 0), group);

    /// <summary>
    /// Canvases are one byte per pixel, row by row.
    /// </summary>
    public static byte Px(byte[] canvas, int w, int x, int y) => canvas[y * w + x];

    public const byte Red = 0x07, Green = 0x38, Black = 0x00;
}
