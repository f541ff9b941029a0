namespace DibdProtocol.Protocol;

/// <summary>Reads the colour build the board reports (diagnostics field <c>"cf"</c>).</summary>
public static class ColorFormatNegotiation
{
    /// <summary>
    /// The board's colour format, or null when <paramref name="cf"/> is empty or unknown.
    /// Accepted: the board colour tokens (<c>08B</c>/<c>08C</c> = 8-bit, <c>16C</c> = 16-bit), a format name
    /// (<c>S565_16</c>, <c>Bgr233</c>, …) or its number.
    /// </summary>
    public static TextImageColorFormat? ParseNkCf(string? cf)
    {
        var s = cf?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        switch (s.ToUpperInvariant())
        {
            case "08B" or "08C" or "8C" or "8B": return TextImageColorFormat.Bgr233;
            case "16C" or "16B": return TextImageColorFormat.Rgb565;
        }
        if (byte.TryParse(s, out byte n))
            return Enum.IsDefined((TextImageColorFormat)n) ? (TextImageColorFormat)n : null;
        return Enum.TryParse<TextImageColorFormat>(s, ignoreCase: true, out var f) && Enum.IsDefined(f) ? f : null;
    }
}
