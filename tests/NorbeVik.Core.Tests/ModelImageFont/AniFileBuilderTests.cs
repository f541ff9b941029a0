/*
 * Checks that AniFileBuilder.Build writes a 16-byte header followed by the frames back to back in
 * the order given. It also checks that the frame rate is squeezed into one byte and that frames of
 * unequal size, or no frames at all, are refused.
 */
using DibdProtocol.Image;

namespace NorbeVik.Core.Tests.ModelImageFont;

public class AniFileBuilderTests
{
    [Fact]
    public void Build_HeaderThenFramesInOrder()
    {
        byte[][] frames = [[1, 2, 3, 4, 5, 6], [7, 8, 9, 10, 11, 12]];
        var ani = AniFileBuilder.Build(3, 2, 24, frames);
        // 16 header bytes plus two frames of 6 bytes each gives 28.
        Assert.Equal(16 + 12, ani.Length);
        Assert.Equal("ANI"u8.ToArray(), ani[..3]);
        // width, height (the program's reader), frame count, fps, depth
        Assert.Equal(new byte[] { 3, 0, 2, 0, 2, 0, 24, 3 }, ani[4..12]);
        Assert.Equal(frames[0], ani[16..22]);
        Assert.Equal(frames[1], ani[22..]);
        // Byte 10 holds the frame rate: 1000 is clamped to 255, and 0 is raised to 1.
        Assert.Equal(255, AniFileBuilder.Build(3, 2, 1000, frames)[10]);
        Assert.Equal(1, AniFileBuilder.Build(3, 2, 0, frames)[10]);
    }

    [Fact]
    public void Build_RejectsFramesOfAnotherSizeOrNone()
    {
        Assert.Throws<ArgumentException>(() => AniFileBuilder.Build(3, 2, 10, [new byte[6], new byte[5]]));
        Assert.Throws<ArgumentException>(() => AniFileBuilder.Build(3, 2, 10, []));
    }
}
