/*
 * Writes a three-frame 16×8 GIF (red, blue, white) into a per-test temporary folder with
 * Magick.NET and converts it with GifConvertService.ConvertToAni. It then checks the bytes: the
 * ANI tag, then width, height and frame count read as UInt16 at offsets 4, 6 and 8. Last, every
 * pixel of each frame must equal that frame's colour after RgbConverter.Rgb888ToRgb332.
 */
using DalnoDex.Desktop.Services;
using DibdProtocol.Image;
using ImageMagick;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>A GIF's frames into an ANI file (GifConvertService → AniFileBuilder); the GIF is made with Magick.NET.</summary>
public sealed class GifTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dalnodex-gif-").FullName;
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void GifFramesBecomeAniFrames()
    {
        var path = Path.Combine(_dir, "blink.gif");
        using (var gif = new MagickImageCollection())
        {
            foreach (var colour in new[] { MagickColors.Red, MagickColors.Blue, MagickColors.White })
                gif.Add(new MagickImage(colour, 16, 8) { AnimationDelay = 20 });   // 20/100 s → 5 fps
            gif.Write(path, MagickFormat.Gif);
        }

        var ani = new GifConvertService(new LogService()).ConvertToAni(path, 16, 8);

        Assert.Equal("ANI", System.Text.Encoding.ASCII.GetString(ani, 0, 3));
        Assert.Equal((16, 8, 3), (BitConverter.ToUInt16(ani, 4), BitConverter.ToUInt16(ani, 6), (int)BitConverter.ToUInt16(ani, 8)));
        var expected = new[] { (255, 0, 0), (0, 0, 255), (255, 255, 255) }
            .Select(c => RgbConverter.Rgb888ToRgb332([(byte)c.Item1, (byte)c.Item2, (byte)c.Item3])[0]).ToArray();
        for (int f = 0; f < 3; f++)
            Assert.All(ani.AsSpan(AniFileBuilder.HeaderSize + f * 128, 128).ToArray(), p => Assert.Equal(expected[f], p));
    }
}
