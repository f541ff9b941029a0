namespace DibdProtocol.Model;

/// <summary>Header font-size code (byte 5) → nominal glyph height in pixels.</summary>
public static class FontSizeCodeHelper
{
    /// <summary>1 → 14 px, n ≥ 2 → (n + 1)·4 px (the inverse of the program's FontSizeMapper); 0 → 16 px, the default size.</summary>
    public static int ToPixels(byte fontSizeCode) => fontSizeCode switch
    {
        0 => 16,
        1 => 14,
        _ => (fontSizeCode + 1) * 4,
    };
}
