/*
 * Checks Dcv2MjpegCheck.Inspect, which classifies chroma subsampling from the SOF's luma sampling
 * byte. For concatenated MJPEG frames, it also reports the index of the first frame whose sampling
 * differs from the first frame's.
 */
using static DibdProtocol.Dcv2.Dcv2MjpegCheck;

namespace DibdProtocol.Dcv2.Tests;

public class Dcv2MjpegCheckTests
{
    [Theory]
    [InlineData(0x22, 3, Chroma.Yuv420)]
    [InlineData(0x21, 3, Chroma.Yuv422)]
    [InlineData(0x11, 3, Chroma.Yuv444)]
    [InlineData(0x12, 3, Chroma.Yuv440)]
    [InlineData(0x41, 3, Chroma.Unknown)] // 4:1:1 is none the board knows
    [InlineData(0x11, 1, Chroma.Gray)]
    public void ClassifiesTheSofSampling(byte y, int components, Chroma expected)
    {
        Assert.Equal(expected, Inspect(TestJpeg.Frame(y, components), out var change));
        // A single frame has nothing to differ from, so change stays 0.
        Assert.Equal(0, change);
    }

    [Fact]
    public void MjpegReportsTheFirstFrameThatChanges()
    {
        var f420 = TestJpeg.Frame(0x22);
        var data = TestJpeg.Concat(f420, f420, TestJpeg.Frame(0x21), f420);
        Assert.Equal(Chroma.Yuv420, Inspect(data, out var change));
        // Frames 0 and 1 are 4:2:0 and frame 2 is 4:2:2, so change is 2, while the result stays
        // the first frame's class.
        Assert.Equal(2, change);
    }

    [Fact]
    public void PartialReadCountsFramesUpToTheirSofOnly()
    {
        var f420 = TestJpeg.Frame(0x22);
        var second = TestJpeg.Frame(0x21);
        // The buffer ends inside the second frame's SOF: that frame is not judged.
        var cut = TestJpeg.Concat(f420, second[..14]);
        Assert.Equal(Chroma.Yuv420, Inspect(cut, out var change));
        Assert.Equal(0, change);
        // Twelve bytes end right after the SOF marker and length, before any component sampling,
        // so the class stays Unknown.
        Assert.Equal(Chroma.Unknown, Inspect(f420[..12], out _));
        Assert.Equal(Chroma.Unknown, Inspect("not a jpeg"u8, out _));
    }
}
