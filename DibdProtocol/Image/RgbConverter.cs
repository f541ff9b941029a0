namespace DibdProtocol.Image;

/// <summary>
/// Colour packing of the 8-bit LED pixel: red in bits 0-2, green in bits 3-5, blue in bits 6-7.
/// Other members live in other files of this partial class.
/// </summary>
public static partial class RgbConverter
{
    public static byte PackRgb332(byte r, byte g, byte b) => (byte)((r >> 5) | ((g >> 5) << 3) | ((b >> 6) << 6));

    /// <summary>R, G, B triplets → one packed byte per pixel.</summary>
    public static byte[] Rgb888ToRgb332(byte[] rgb888)
    {
        ArgumentNullException.ThrowIfNull(rgb888);
        var result = new byte[rgb888.Length / 3];
        for (int i = 0; i < result.Length; i++)
            result[i] = PackRgb332(rgb888[3 * i], rgb888[3 * i + 1], rgb888[3 * i + 2]);
        return result;
    }

    /// <summary>Packed pixels → R, G, B triplets; each field is widened by repeating its bits (so 7 → 255, 3 → 255).</summary>
    public static byte[] Rgb332ToRgb888(ReadOnlySpan<byte> rgb332)
    {
        var result = new byte[rgb332.Length * 3];
        for (int i = 0; i < rgb332.Length; i++)
        {
            int r = rgb332[i] & 0x07, g = (rgb332[i] >> 3) & 0x07, b = rgb332[i] >> 6;
            result[3 * i] = (byte)((r << 5) | (r << 2) | (r >> 1));
            result[3 * i + 1] = (byte)((g << 5) | (g << 2) | (g >> 1));
            result[3 * i + 2] = (byte)(b * 0x55);
        }
        return result;
    }
}
