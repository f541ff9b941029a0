namespace DibdProtocol.Image;

public static partial class RgbConverter
{
    // RGB565 pixels are stored little-endian (low byte first), like every other 16-bit field of the DAT file.

    /// <summary>R, G, B triplets → two bytes per pixel, RRRRRGGG GGGBBBBB, little-endian.</summary>
    public static byte[] Rgb888ToRgb565(byte[] rgb888)
    {
        ArgumentNullException.ThrowIfNull(rgb888);
        var result = new byte[rgb888.Length / 3 * 2];
        for (int i = 0; i < result.Length / 2; i++)
        {
            int v = ((rgb888[3 * i] >> 3) << 11) | ((rgb888[3 * i + 1] >> 2) << 5) | (rgb888[3 * i + 2] >> 3);
            result[2 * i] = (byte)v;
            result[2 * i + 1] = (byte)(v >> 8);
        }
        return result;
    }

    /// <summary>Little-endian RGB565 → R, G, B triplets, each field widened by repeating its top bits (31 → 255, 63 → 255).</summary>
    public static byte[] Rgb565ToRgb888(byte[] rgb565)
    {
        ArgumentNullException.ThrowIfNull(rgb565);
        var result = new byte[rgb565.Length / 2 * 3];
        for (int i = 0; i < rgb565.Length / 2; i++)
        {
            int v = rgb565[2 * i] | (rgb565[2 * i + 1] << 8);
            int r = v >> 11, g = (v >> 5) & 0x3F, b = v & 0x1F;
            result[3 * i] = (byte)((r << 3) | (r >> 2));
            result[3 * i + 1] = (byte)((g << 2) | (g >> 4));
            result[3 * i + 2] = (byte)((b << 3) | (b >> 2));
        }
        return result;
    }
}
