/*
 * Round-trips a DisplayMessageSpec through AttributeCodeBuilder and AttributeCodeParser. Header
 * fields become slash codes before the text. Per-character colours become codes placed inside the
 * text. The parser fills in defaults with a warning when attributes are missing, and rejects
 * malformed or repeated ones with an error.
 */
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace NorbeVik.Core.Tests.Protocol;

public class AttributeCodeTests
{
    /// <summary>
    /// Header values are mostly distinct, so each can be found in the built codes.
    /// </summary>
    private static DisplayMessageSpec Spec(NormalizedCharColors? colors, string text = "가A/b") => new(
        new DisplayMessageHeader(3, 1, 20, 1, CharCode.EucKr, 3, 6, 0, 2, 30, 4, 2, 1, 10, 4, 7),
        new TextRun(text, colors, 2, 5), FontGroup.Group2);

    [Fact]
    public void Attributes_and_colour_codes_build_and_parse_back()
    {
        var spec = Spec(new NormalizedCharColors("가A/b", [2, 2, 0x105, 7]));
        string attrs = AttributeCodeBuilder.BuildAttributes(spec);
        string body = AttributeCodeBuilder.Build(spec);

        // /C2 and /G5 are the run's default colours 2 and 5, and /T2 is the font group.
        Assert.Equal("/P0201/D1101/F0003/E0600/S3004/X0210/Y0104/B007/C2/G5/T2", attrs);
        // 가 and A keep the default colour and need no code. The 0x105 on '/' comes out as /K05
        // before it, '/' is doubled, and 'b' in colour 7 gets /C7.
        Assert.Equal(attrs + "가A/K05//C7b", body);
        Assert.True(AttributeCodeParser.TryParse(body, out var back, out var err, out var warn), err);
        Assert.Equal(AsciiParseWarn.None, warn);
        Assert.Equal(spec.Header, back.Header);
        Assert.Equal((spec.FontGroup, "가A/b", (byte)2, (byte)5), (back.FontGroup, back.Run.Text, back.Run.DefaultFg, back.Run.DefaultBg));
        Assert.Equal([2, 2, 0x105, 7], back.Run.CharColors!.Value.Colors);
    }

    [Fact]
    public void Absent_attributes_and_page_zero_warn_and_take_defaults()
    {
        // Only /C1 and /T0 are given: the missing header codes set HexCellMissing and take
        // defaults such as countdown 99 and enter speed 20.
        Assert.True(AttributeCodeParser.TryParse("/C1/T0hi", out var spec, out _, out var warn));
        Assert.True(warn.HasFlag(AsciiParseWarn.HexCellMissing));
        Assert.Equal((0, 99, 20, "hi", (byte)1), (spec.Header.MsgType, spec.Header.Countdown, spec.Header.EnterSpeed, spec.Run.Text, spec.Run.DefaultFg));
        Assert.Null(spec.Run.CharColors);
    }

    [Theory]
    [InlineData("/T4x")]
    [InlineData("/K64/T0x")]
    [InlineData("/D5001/T0x")]
    [InlineData("/P0a01/T0x")]
    [InlineData("/Q1/T0x")]
    [InlineData("/C1/C2/T0x")]
    public void Malformed_attributes_are_rejected(string inner)
    {
        // Cases include font group 4, a non-digit in /P, the unknown /Q and a repeated /C. Each
        // must fail with an error text.
        Assert.False(AttributeCodeParser.TryParse(inner, out _, out var err, out _));
        Assert.NotNull(err);
    }
}
