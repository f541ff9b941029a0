/*
 * Tests that CharColorCodec pads a colour list to the text length with a default colour, or trims
 * it. It also checks that compressing drops trailing defaults and that colours can come from a
 * digit string.
 */
using DibdProtocol.Protocol;

namespace NorbeVik.Core.Tests.Protocol;

public class CharColorCodecTests
{
    [Fact]
    public void Colours_are_filled_to_the_text_and_compressed_back()
    {
        // "ab\r\ncd" counts six characters, line break included: two colours are given and four
        // filled with 7.
        var norm = CharColorCodec.Normalize("ab\r\ncd", [1, 2], 7);
        Assert.Equal([1, 2, 7, 7, 7, 7], norm.Colors);
        Assert.Equal([1], CharColorCodec.Normalize("a", [1, 2, 3], 7).Colors);
        Assert.Equal("", CharColorCodec.Normalize(null, null, 7).Text);

        Assert.Equal([1, 2], CharColorCodec.Compress(norm, 7)!.Value.Colors);
        // Colours that are all the default compress to null.
        Assert.Null(CharColorCodec.Compress(CharColorCodec.Normalize("abc", null, 7), 7));
    }

    [Fact]
    public void Digit_string_gives_one_colour_per_char_or_none_when_uniform()
    {
        // Digits are read as hex, and the last one repeats to the end of the text; a single digit
        // means one colour for all and gives null.
        Assert.Equal([1, 2, 0xA, 0xA], CharColorCodec.FromFgDigitString("abcd", "12a")!.Value.Colors);
        Assert.Null(CharColorCodec.FromFgDigitString("abcd", "1"));
    }
}
