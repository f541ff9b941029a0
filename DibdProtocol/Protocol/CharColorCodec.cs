namespace DibdProtocol.Protocol;

/// <summary>Per-character colour lists: fill, shorten and read them.</summary>
public static class CharColorCodec
{
    /// <summary>
    /// One colour per UTF-16 unit of <paramref name="text"/> (null text = ""): entries beyond the list are
    /// <paramref name="defaultColor"/>, extra entries are dropped. The text is kept as given (line breaks included),
    /// so the colours still line up with the text the editor stores.
    /// </summary>
    public static NormalizedCharColors Normalize(string? text, int[]? charColors, int defaultColor)
    {
        text ??= string.Empty;
        var colors = new int[text.Length];
        int n = Math.Min(colors.Length, charColors?.Length ?? 0);
        for (int i = 0; i < colors.Length; i++) colors[i] = i < n ? charColors![i] : defaultColor;
        return new NormalizedCharColors(text, colors);
    }

    /// <summary>
    /// Null when every colour is <paramref name="defaultColor"/> (no per-character colour is needed); otherwise the colours
    /// without their trailing default entries, which <see cref="Normalize"/> fills back in.
    /// </summary>
    public static NormalizedCharColors? Compress(NormalizedCharColors normalized, int defaultColor)
    {
        var colors = normalized.Colors ?? [];
        int end = colors.Length;
        while (end > 0 && colors[end - 1] == defaultColor) end--;
        return end == 0 ? null : new NormalizedCharColors(normalized.Text ?? string.Empty, colors[..end]);
    }

    /// <summary>
    /// Colours from a string of hex digits, one per character of <paramref name="content"/> (the simulator's "1234567"):
    /// character i takes digit i, characters past the end take the last digit, non-hex digits are skipped.
    /// Null when there are fewer than two different digits, since one colour is the run's default colour.
    /// </summary>
    public static NormalizedCharColors? FromFgDigitString(string? content, string? fgDigits)
    {
        content ??= string.Empty;
        var digits = new List<int>();
        foreach (char c in fgDigits ?? string.Empty)
            if (Uri.IsHexDigit(c)) digits.Add(Convert.ToInt32(c.ToString(), 16));
        if (content.Length == 0 || digits.Distinct().Count() < 2) return null;
        var colors = new int[content.Length];
        for (int i = 0; i < colors.Length; i++) colors[i] = digits[Math.Min(i, digits.Count - 1)];
        return new NormalizedCharColors(content, colors);
    }
}
