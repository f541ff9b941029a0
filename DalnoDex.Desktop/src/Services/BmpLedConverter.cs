/*
 * Rasterises editor text blocks with WPF into an off-screen image the size of the LED panel and
 * returns one RGB332 byte per pixel, row by row. RenderToRgb332 draws one block at its X, centred
 * vertically. RenderAllBlocks draws every non-empty block at its own position, with an optional
 * background rectangle. Both draw onto a black DrawingVisual, rasterise it through
 * RenderTargetBitmap, then pack each pixel to RGB332. Palette colours are turned into WPF colours
 * by ParseHexRgb.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalnoDex.Desktop.Models;

namespace DalnoDex.Desktop.Services;

public static class BmpLedConverter
{
    public static byte[] RenderToRgb332(EditorTextBlock block, int ledWidth = 96, int ledHeight = 32)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, ledWidth, ledHeight));

            // Font and colour indices are clamped into the palette arrays, so an out-of-range
            // index uses the first or last entry instead of throwing.
            var font = DibdProtocol.Model.EditorData.Fonts[Math.Clamp(block.FontIndex, 0, DibdProtocol.Model.EditorData.Fonts.Length - 1)];
            var baseColor = DibdProtocol.Model.EditorData.Colors[Math.Clamp(block.ColorIndex, 0, DibdProtocol.Model.EditorData.Colors.Length - 1)];
            var brush = new SolidColorBrush(ParseHexRgb(baseColor.HexRgb));

            // Point size is three quarters of the font's pixel height, with a minimum of 8: height
            // 16 gives 12, and height 8 gives 8.
            var fontSize = Math.Max(font.Height * 0.75, 8);
            var typeface = new Typeface("Malgun Gothic");
            var text0 = block.Text ?? "";
            var formattedText = new FormattedText(
                text0,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                brush,
                1.0);

            // Apply per-character foreground color overrides (for #COLOR[Cnn] text).
            if (block.CharColors != null && block.CharColors.Length > 0)
            {
                var normalized = DibdProtocol.Protocol.CharColorCodec.Normalize(block.Text, block.CharColors, block.ColorIndex);
                // runePos counts UTF-16 units because SetForegroundBrush indexes the string that
                // way, so a character outside the BMP advances it by 2. The same offset picks the
                // entry in normalized.Colors, and the block's base colour index is used past its
                // end.
                int runePos = 0;
                foreach (var rune in normalized.Text.EnumerateRunes())
                {
                    int utf16Len = rune.Utf16SequenceLength;
                    int cIdx = runePos < normalized.Colors.Length ? Math.Clamp(normalized.Colors[runePos], 0, 15) : block.ColorIndex;
                    var color = DibdProtocol.Model.EditorData.Colors[cIdx];
                    var cBrush = new SolidColorBrush(ParseHexRgb(color.HexRgb));
                    formattedText.SetForegroundBrush(cBrush, runePos, utf16Len);
                    runePos += utf16Len;
                }
            }

            var x = block.X;
            // With a height of 32 and a text height of 20, y is 6. Text taller than the panel is
            // pinned to the top.
            var y = Math.Max(0, (ledHeight - formattedText.Height) / 2);
            dc.DrawText(formattedText, new Point(x, y));
        }

        // At 96 DPI one WPF unit is one pixel, so block coordinates map directly onto LED pixels.
        var rtb = new RenderTargetBitmap(ledWidth, ledHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);

        // Pbgra32 stores four bytes per pixel in B, G, R, A order, and alpha is ignored. Because
        // the background is opaque, the premultiplied values equal the plain colour.
        var stride = ledWidth * 4;
        var pixelData = new byte[stride * ledHeight];
        rtb.CopyPixels(pixelData, stride, 0);

        // The default 96x32 panel gives 3072 bytes.
        var rgb332 = new byte[ledWidth * ledHeight];
        for (int i = 0; i < ledWidth * ledHeight; i++)
        {
            var b = pixelData[i * 4];
            var g = pixelData[i * 4 + 1];
            var r = pixelData[i * 4 + 2];
            rgb332[i] = DibdProtocol.Image.RgbConverter.PackRgb332(r, g, b);
        }

        return rgb332;
    }

    public static byte[] RenderAllBlocks(EditorTextBlock[] blocks, int ledWidth = 96, int ledHeight = 32)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, ledWidth, ledHeight));

            // Blocks are drawn in array order, so a later block paints over an earlier one where
            // they overlap.
            foreach (var block in blocks ?? Array.Empty<EditorTextBlock>())
            {
                // A block with null or empty text is skipped entirely, including its background.
                if (string.IsNullOrEmpty(block.Text)) continue;

                // BG 채우기
                if (block.BgColorIndex > 0)
                {
                    // Background index 0 means no fill. Otherwise the block's rectangle is filled
                    // before its text so the text lands on top.
                    var bgColor = DibdProtocol.Model.EditorData.Colors[Math.Clamp(block.BgColorIndex, 0, DibdProtocol.Model.EditorData.Colors.Length - 1)];
                    var bgBrush = new SolidColorBrush(ParseHexRgb(bgColor.HexRgb));
                    dc.DrawRectangle(bgBrush, null, new Rect(block.X, block.Y, block.Width, block.Height));
                }

                var baseColor = DibdProtocol.Model.EditorData.Colors[Math.Clamp(block.ColorIndex, 0, DibdProtocol.Model.EditorData.Colors.Length - 1)];
                var brush = new SolidColorBrush(ParseHexRgb(baseColor.HexRgb));
                var font = DibdProtocol.Model.EditorData.Fonts[Math.Clamp(block.FontIndex, 0, DibdProtocol.Model.EditorData.Fonts.Length - 1)];
                var fontSize = Math.Max(font.Height * 0.75, 8);
                var typeface = new Typeface("Malgun Gothic");
                var formattedText = new FormattedText(
                    block.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, fontSize, brush, 1.0);

                // Apply per-character foreground color overrides (#COLOR[Cnn] text)
                if (block.CharColors != null && block.CharColors.Length > 0)
                {
                    var normalized = DibdProtocol.Protocol.CharColorCodec.Normalize(block.Text, block.CharColors, block.ColorIndex);
                    int runePos = 0;
                    foreach (var rune in normalized.Text.EnumerateRunes())
                    {
                        int utf16Len = rune.Utf16SequenceLength;
                        int cIdx = runePos < normalized.Colors.Length ? Math.Clamp(normalized.Colors[runePos], 0, 15) : block.ColorIndex;
                        var color = DibdProtocol.Model.EditorData.Colors[cIdx];
                        formattedText.SetForegroundBrush(new SolidColorBrush(ParseHexRgb(color.HexRgb)), runePos, utf16Len);
                        runePos += utf16Len;
                    }
                }

                // Unlike RenderToRgb332, the text goes at the block's own Y and is not centred.
                dc.DrawText(formattedText, new Point(block.X, block.Y));
            }
        }

        var rtb = new RenderTargetBitmap(ledWidth, ledHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        var stride = ledWidth * 4;
        var pixelData = new byte[stride * ledHeight];
        rtb.CopyPixels(pixelData, stride, 0);

        var rgb332 = new byte[ledWidth * ledHeight];
        for (int i = 0; i < ledWidth * ledHeight; i++)
        {
            var b = pixelData[i * 4]; var g = pixelData[i * 4 + 1]; var r = pixelData[i * 4 + 2];
            rgb332[i] = DibdProtocol.Image.RgbConverter.PackRgb332(r, g, b);
        }
        return rgb332;
    }

    private static Color ParseHexRgb(string hexRgb)
    {
        // Only "#RRGGBB" is parsed, and any other length or prefix yields white. Non-hex digits in
        // a seven-character string make Convert.ToByte throw a FormatException.
        if (hexRgb.Length == 7 && hexRgb[0] == '#')
        {
            var r = Convert.ToByte(hexRgb.Substring(1, 2), 16);
            var g = Convert.ToByte(hexRgb.Substring(3, 2), 16);
            var b = Convert.ToByte(hexRgb.Substring(5, 2), 16);
            return Color.FromRgb(r, g, b);
        }
        return Colors.White;
    }
}
