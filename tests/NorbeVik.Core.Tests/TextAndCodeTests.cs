/*
 * Tests FntRenderer, loaded with the Fx fixture fonts, for measuring, wrapping, scaling and
 * colouring text. It also tests TextPageSplitter paging and the small code conversions: effect
 * bytes, palette indices, BCD hold times, font size codes and RGB332 packing.
 */
using DibdProtocol.Image;
using DibdProtocol.Model;
using NorbeVik.Core.Models;
using NorbeVik.Core.Rendering;

namespace NorbeVik.Core.Tests;

public class TextAndCodeTests
{
    private static readonly FntRenderer R = Fx.Renderer();

    [Fact]
    public void Splitter_pages_by_glyph_width_and_by_pixels()
    {
        // At 16 px: ASCII 16 wide, Hangul 32; one 16-px row per 32×16 page.
        Assert.Equal(["AB", "가", "CD"], TextPageSplitter.Split("AB가CD", R, 32, 16, 16));
        // Empty text still gives one empty page.
        Assert.Equal([""], TextPageSplitter.Split("", R, 32, 16, 16));
        // 16+16+32+16+16 = 96 px wide. Three 32-px lines at two 16-px rows a page make 2 pages.
        Assert.Equal(new TextPageSplitter.PixelSplitResult(PageCount: 2, ContentW: 96, LineCount: 3, RowsPerPage: 2, LineH: 16),
            TextPageSplitter.SplitByPixel("AB가CD", R, 32, 32, 16, 0));
    }

    [Fact]
    public void FntRenderer_scales_wraps_and_colours_glyphs()
    {
        // At native size ASCII is 8 wide and Hangul 16, 8 high: 24×8.
        Assert.Equal((24, 8), R.MeasureText("A가"));
        // At 16 px four glyphs are 64 wide; a 40-px limit wraps them two a line: 32×32.
        Assert.Equal((32, 32), R.MeasureText("AAAA", 16, 40));
        Assert.Equal((0, 0), R.MeasureText("", 16));

        var px = R.RenderText("AB가", 32, 32, [5, 6], 1, 16); // past the colours' end the last one holds
        // AB fills the first row and 가 wraps to the second. 가 keeps 6, the last colour; column 14
        // and the corner show background 1.
        Assert.Equal([5, 1, 6, 6, 1], new[] { (0, 0), (14, 0), (16, 15), (0, 16), (31, 31) }.Select(p => px[p.Item2 * 32 + p.Item1]));
        // Size 0 keeps the 8-px cell: 'A' lights columns 0 to 6 of the 10-px row.
        Assert.Equal(new byte[] { 9, 9, 9, 9, 9, 9, 9, 0, 0, 0 }, R.RenderText("A", 10, 1, 9, 0, 0)); // native 8-px cell
    }

    [Fact]
    public void FntRenderer_rejects_bad_fonts_and_Default_only_lays_out_blank_cells()
    {
        var good = Fx.Font(8, 8, 0x20, 4);
        // A font one byte short, or with byte 0 changed, throws; Default refuses to load fonts at
        // all.
        Assert.Throws<InvalidDataException>(() => new FntRenderer().LoadFonts(good[..^1], []));
        good[0] = 0;
        Assert.Throws<InvalidDataException>(() => new FntRenderer().LoadFonts(good, []));
        Assert.Throws<InvalidOperationException>(() => FntRenderer.Default.LoadFonts([], []));

        // Default lays out cells 8 wide for ASCII and 16 for Hangul at 16 px, but draws nothing.
        Assert.Equal((24, 16), FntRenderer.Default.MeasureText("a가"));
        Assert.All(FntRenderer.Default.RenderText("a가", 24, 16, 7, 0, 0), b => Assert.Equal(0, b));
    }

    [Theory]
    [InlineData(0, EffectType.None, 0)]
    [InlineData(5, EffectType.Static, 4)]
    [InlineData(10, EffectType.Unknown, 0)]
    [InlineData(55, EffectType.TextFlash, 5)]
    public void Effect_byte_decodes_to_kind_and_direction(byte code, EffectType type, int dir) =>
        Assert.Equal((type, dir, 0), EffectDecoder.DecodeHexByte(code));

    [Fact]
    public void Colour_hold_and_size_codes_convert()
    {
        Assert.Equal([0x07, 0xFF, 0xC0, 0xFF, 0x02], new[] { 1, 7, 4, 319, 257 }.Select(LedPalette.ToRgb332));
        // Code 2 is 1 s, 15 is 7.5 s, 98 is nine hours, and 3 gives 0.
        Assert.Equal([1000, 7500, 32_400_000, 0], new byte[] { 2, 15, 98, 3 }.Select(BcdDecoder.HoldTimeToMilliseconds));
        // Size codes 0, 1, 2 and 15 give 16, 14, 12 and 64 px.
        Assert.Equal([16, 14, 12, 64], new byte[] { 0, 1, 2, 15 }.Select(FontSizeCodeHelper.ToPixels));
        // Green 0x90 keeps 3 bits and widens back to 0x92; blue 0x55 keeps its top 2 bits and
        // returns as 0x55.
        Assert.Equal(new byte[] { 0xFF, 0x92, 0x55, 0, 0, 0 }, RgbConverter.Rgb332ToRgb888([RgbConverter.PackRgb332(0xFF, 0x90, 0x55), 0]));
        // Red takes bits 0 to 2 (0x07) and green bits 3 to 5 (0x38).
        Assert.Equal(new byte[] { 0x07, 0x38 }, RgbConverter.Rgb888ToRgb332([255, 0, 0, 0, 255, 0]));
    }
}
