using System.Text.RegularExpressions;

namespace DibdProtocol.Font;

/// <summary>Glyph size from a font file's name ("ENG 08x16-DABIT(표준).fnt" → 8×16).</summary>
public static partial class FontFileNameParser
{
    [GeneratedRegex(@"(\d{1,3})\s*[xX×]\s*(\d{1,3})")]
    private static partial Regex SizePattern();

    /// <summary>(width, height) of the first "WxH" in the file name (directories ignored); (0, 0) when there is none or a side is 0.</summary>
    public static (int Width, int Height) ParseDimensions(string path)
    {
        var m = SizePattern().Match(Path.GetFileName(path ?? string.Empty));
        if (!m.Success) return (0, 0);
        int w = int.Parse(m.Groups[1].Value), h = int.Parse(m.Groups[2].Value);
        return w > 0 && h > 0 ? (w, h) : (0, 0);
    }

    /// <summary>Bytes of one glyph: rows of whole bytes (⌈width/8⌉) times the height; 0 for a size of 0.</summary>
    public static int ComputeFontSize(int cw, int ch) => cw > 0 && ch > 0 ? (cw + 7) / 8 * ch : 0;
}
