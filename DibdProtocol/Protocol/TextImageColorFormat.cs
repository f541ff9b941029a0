namespace DibdProtocol.Protocol;

/// <summary>
/// Pixel format byte of a text/image DAT file (header byte 12) and of the board's colour build.
/// Every 1-byte-per-pixel name is the same RGB332 ("BGR233") layout; every 16-bit name is RGB565.
/// </summary>
public enum TextImageColorFormat : byte
{
    Bgr233 = 0x00,
    Rgb332 = Bgr233,
    Palette256x3Plane = Bgr233,
    Color256 = Bgr233,

    Rgb565 = 0x01,
    RGB565 = Rgb565,
    S565_16 = Rgb565,
}
