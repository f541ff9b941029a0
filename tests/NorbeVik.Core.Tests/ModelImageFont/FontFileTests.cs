using DibdProtocol.Font;

namespace NorbeVik.Core.Tests.ModelImageFont;

public class FontFileTests
{
    /// <summary>
    /// W and H come from "WxH" in the file name only. The x may be any case or ×. A zero side gives
    /// (0, 0).
    /// </summary>
    [Theory]
    [InlineData("fonts/ENG 08x16-DABIT(표준).fnt", 8, 16)]
    [InlineData("KOR_UniCode 24X24-BELVARIO.fnt", 24, 24)]
    [InlineData("USER 16 × 16-Special(표준).fnt", 16, 16)]
    [InlineData("fonts 12x12/Special(표준).fnt", 0, 0)]   // the directory does not count
    [InlineData("KOR 0x16.fnt", 0, 0)]
    public void ParseDimensions_TakesWxHFromTheFileName(string path, int w, int h)
    {
        Assert.Equal((w, h), FontFileNameParser.ParseDimensions(path));
    }

    [Fact]
    public void Extract_SendsWholeBodiesOrTheSlotsCodeRange()
    {
        // 12 px rows round up to 2 bytes, so a 12×12 glyph is 2 × 12 = 24 bytes.
        int size = FontFileNameParser.ComputeFontSize(12, 12);
        Assert.Equal(24, size);
        var eng = new byte[] { 1, 2, 3 };
        // Slot 0 and code range 0 send the body as it is.
        Assert.Equal(eng, FontDataExtractor.Extract(eng, 0, 0, 16));
        Assert.Equal(eng, FontDataExtractor.Extract(eng, 1, 0, 16));   // Johab

        // A table from U+0000: the Hangul syllables are cut out; the glyph of U+AC00 comes first.
        const int g = 2;
        var bmp = new byte[0x10000 * g];
        bmp[0xAC00 * g] = 0xAA;
        bmp[0xD7A3 * g + 1] = 0xBB;
        // Range 1 is U+AC00..U+D7A3, which is 11172 glyphs cut out of the full table.
        var hangul = FontDataExtractor.Extract(bmp, 1, 1, g);
        Assert.Equal(11172 * g, hangul.Length);
        Assert.Equal((0xAA, 0xBB), (hangul[0], hangul[^1]));
        // Range 4 sends the whole body.
        Assert.Equal(bmp.Length, FontDataExtractor.Extract(bmp, 1, 4, g).Length);

        // A body holding only the range: its whole glyphs are sent, at most the range's count.
        var kanaOnly = new byte[0xC0 * g + 5 * g + 1];
        // The odd trailing byte is dropped, and only whole glyphs up to the range's count are
        // sent.
        Assert.Equal(0xC0 * g, FontDataExtractor.Extract(kanaOnly, 1, 2, g).Length);
        // An unknown slot and a glyph size of 0 are rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => FontDataExtractor.Extract(eng, 3, 0, 16));
        Assert.Throws<ArgumentOutOfRangeException>(() => FontDataExtractor.Extract(eng, 1, 0, 0));
    }
}
