/*
 * Covers FirmwareVersion, BoardModel and RGB565 conversion. Version text is trimmed, takes an
 * optional V in either case, needs two or three numeric parts and prints with three. Versions
 * compare by number. Board models split into prefix, number and suffix. RGB565 is stored low byte
 * first.
 */
using DibdProtocol.Image;
using DibdProtocol.Model;

namespace NorbeVik.Core.Tests.ModelImageFont;

public class VersionAndColourTests
{
    [Theory]
    [InlineData("V4.1.5", "V4.1.5")]
    [InlineData(" v3.6 ", "V3.6.0")]
    [InlineData("4.10.0", "V4.10.0")]
    [InlineData("V4", null)]
    [InlineData("V4.1.5.2", null)]
    [InlineData("V4.x.1", null)]
    [InlineData("4..1", null)]
    [InlineData("", null)]
    public void FirmwareVersion_ParsesTheBoardsForm(string text, string? expected)
    {
        // "3.6" gains a ".0". One part, four parts, a non-number or an empty part gives null.
        Assert.Equal(expected, FirmwareVersion.TryParse(text)?.ToString());
    }

    [Fact]
    public void FirmwareVersion_ComparesNumbersNotText()
    {
        // 10 beats 9 here, though "10" sorts before "9" as text.
        var v = FirmwareVersion.TryParse("V4.1.10")!;
        Assert.True(v.MeetsMinimum(FirmwareVersion.TryParse("V4.1.9")!));
        Assert.True(v.MeetsMinimum(v));
        Assert.False(FirmwareVersion.TryParse("V4.1.4")!.MeetsMinimum(FirmwareVersion.MinSpwmSignalVersion));
        Assert.False(FirmwareVersion.TryParse("V3.9.9")!.MeetsMinimum(FirmwareVersion.MinH2Version));
    }

    [Fact]
    public void BoardModel_VariantsShareTheNumber()
    {
        // SD and SE share the number 318 yet are unequal models.
        var (sd, se) = (BoardModel.TryParse("PD318SD")!, BoardModel.TryParse("PD318SE")!);
        Assert.Equal(sd.Number, se.Number);
        Assert.NotEqual(sd, se);
        var db = BoardModel.TryParse(" DB502-A")!;
        Assert.Equal(("DB", 502, "-A", "DB502-A"), (db.Prefix, db.Number, db.Suffix, db.ToString()));
        // A bare number with no prefix gives null, as null input does.
        Assert.Null(BoardModel.TryParse("520"));
        Assert.Null(BoardModel.TryParse(null));
    }

    [Fact]
    public void Rgb565_IsLittleEndianAndRoundTrips()
    {
        // Red, green, blue, white and black, three bytes each.
        byte[] rgb = [255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255, 0, 0, 0];
        var packed = RgbConverter.Rgb888ToRgb565(rgb);
        // Red 0xF800 is stored as 00 F8, green 0x07E0 as E0 07, and blue 0x001F as 1F 00.
        Assert.Equal(new byte[] { 0x00, 0xF8, 0xE0, 0x07, 0x1F, 0x00, 0xFF, 0xFF, 0x00, 0x00 }, packed);
        // With every channel full or zero, the round trip gives back the exact bytes.
        Assert.Equal(rgb, RgbConverter.Rgb565ToRgb888(packed));
        Assert.Equal(RgbConverter.Rgb888ToRgb332(rgb), RgbConverter.Rgb888ToRgb332(RgbConverter.Rgb565ToRgb888(packed)));
    }
}
