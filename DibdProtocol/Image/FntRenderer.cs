using DibdProtocol.Font;

namespace DibdProtocol.Image;

/// <summary>
/// Bitmap-font (.fnt) text renderer: one ENG font for everything but Hangul syllables, one KOR font for U+AC00..U+D7A3.
/// <para>File layout read here (chosen; the program shows only the 16-byte header and a bitmap body):
/// <c>[0]</c> glyph width px, <c>[1]</c> glyph height px, <c>[2..3]</c> first code point (u16 LE),
/// <c>[4..5]</c> glyph count (u16 LE, 0 = as many as the body holds), <c>[6..15]</c> reserved;
/// then the glyphs in code order, each <c>ceil(width/8)·height</c> bytes, rows top-down, most significant bit = leftmost pixel.
/// A KOR font for all syllables is width 16, first code 0xAC00, 11172 glyphs.</para>
/// <para>Glyphs are scaled (nearest neighbour) so that each font's height becomes the target height; lines wider than the
/// box wrap onto the next line. Colour bytes are copied as given, never converted.</para>
/// </summary>
public sealed class FntRenderer
{
    public const int HeaderLength = 16;
    private const int DefaultEngWidth = 8, DefaultKorWidth = 16, DefaultHeight = 16;

    /// <summary>A renderer with no fonts: it lays text out in blank 8×16 (Hangul 16×16) cells.</summary>
    public static FntRenderer Default { get; } = new();

    private Glyphs? _eng;
    private Glyphs? _kor;

    /// <summary>Nominal cell height: the ENG font's glyph height (the KOR font's when no ENG font is loaded).</summary>
    public int FontHeight => _eng?.Height ?? _kor?.Height ?? DefaultHeight;

    /// <summary>Loads both fonts from file bytes (already un-XORed). An empty array leaves that half without glyphs.</summary>
    public void LoadFonts(byte[] engFnt, byte[] korFnt)
    {
        if (ReferenceEquals(this, Default)) throw new InvalidOperationException("FntRenderer.Default는 폰트를 불러올 수 없습니다.");
        var eng = Glyphs.Parse(engFnt, "ENG");
        var kor = Glyphs.Parse(korFnt, "KOR");
        _eng = eng;
        _kor = kor;
    }

    public void LoadFonts(string engPath, string korPath) =>
        LoadFonts(File.ReadAllBytes(engPath), File.ReadAllBytes(korPath));

    /// <summary>Size of the laid-out text; with <paramref name="maxWidth"/> &gt; 0 it wraps at that width. Empty text is (0, 0).</summary>
    public (int Width, int Height) MeasureText(string text, int targetHeight = 0, int maxWidth = 0)
    {
        if (string.IsNullOrEmpty(text)) return (0, 0);
        int lineH = LineHeight(targetHeight);
        int width = 0, bottom = 0;
        Layout(text, targetHeight, maxWidth, lineH, (_, x, y, cell) =>
        {
            width = Math.Max(width, x + cell.W);
            bottom = Math.Max(bottom, y + lineH);
        });
        return (width, bottom);
    }

    /// <summary>Renders into <paramref name="width"/>·<paramref name="height"/> bytes, row-major: <paramref name="background"/> where no glyph pixel is lit.</summary>
    public byte[] RenderText(string text, int width, int height, byte foreground, byte background, int targetHeight) =>
        Render(text, width, height, _ => foreground, background, targetHeight);

    /// <summary>As above with the colour of UTF-16 unit i taken from <paramref name="perCharColors"/>[i] (the last entry past its end).</summary>
    public byte[] RenderText(string text, int width, int height, byte[] perCharColors, byte background, int targetHeight) =>
        Render(text, width, height,
            i => perCharColors is { Length: > 0 } ? perCharColors[Math.Min(i, perCharColors.Length - 1)] : background,
            background, targetHeight);

    private byte[] Render(string text, int width, int height, Func<int, byte> colorOf, byte background, int targetHeight)
    {
        var buffer = new byte[Math.Max(0, width) * Math.Max(0, height)];
        Array.Fill(buffer, background);
        if (string.IsNullOrEmpty(text) || width <= 0 || height <= 0) return buffer;
        Layout(text, targetHeight, width, LineHeight(targetHeight), (i, x0, y0, cell) =>
        {
            if (cell.Font is null || y0 >= height) return;
            byte color = colorOf(i);
            for (int dy = 0; dy < cell.H && y0 + dy < height; dy++)
            {
                int sy = dy * cell.Font.Height / cell.H;
                for (int dx = 0; dx < cell.W && x0 + dx < width; dx++)
                {
                    if (cell.Font.IsLit(text[i], dx * cell.Font.Width / cell.W, sy))
                        buffer[(y0 + dy) * width + x0 + dx] = color;
                }
            }
        });
        return buffer;
    }

    private readonly record struct Cell(Glyphs? Font, int W, int H);

    private static bool IsHangul(char c) => c is >= '\uAC00' and <= '\uD7A3';

    private Cell CellOf(char c, int targetHeight)
    {
        var font = IsHangul(c) ? _kor : _eng;
        int w = font?.Width ?? (IsHangul(c) ? DefaultKorWidth : DefaultEngWidth);
        int h = font?.Height ?? DefaultHeight;
        if (targetHeight <= 0) return new Cell(font, w, h);
        return new Cell(font, Math.Max(1, (int)(w * (double)targetHeight / h)), targetHeight);
    }

    private int LineHeight(int targetHeight) => targetHeight > 0
        ? targetHeight
        : Math.Max(_eng?.Height ?? DefaultHeight, _kor?.Height ?? DefaultHeight);

    /// <summary>Places each UTF-16 unit left to right, starting a new line when the next cell would pass <paramref name="maxWidth"/> (0 = never).</summary>
    private void Layout(string text, int targetHeight, int maxWidth, int lineH, Action<int, int, int, Cell> place)
    {
        int x = 0, y = 0;
        for (int i = 0; i < text.Length; i++)
        {
            var cell = CellOf(text[i], targetHeight);
            if (maxWidth > 0 && x > 0 && x + cell.W > maxWidth)
            {
                x = 0;
                y += lineH;
            }
            place(i, x, y, cell);
            x += cell.W;
        }
    }

    private sealed class Glyphs
    {
        public int Width { get; private init; }
        public int Height { get; private init; }
        private int _first, _count, _stride;
        private byte[] _body = [];

        public static Glyphs? Parse(byte[]? file, string kind)
        {
            if (file is null || file.Length == 0) return null;
            if (file.Length < HeaderLength) throw new InvalidDataException($"{kind} 폰트 파일이 너무 짧습니다 ({file.Length}B).");
            int w = file[0], h = file[1];
            if (w is < 1 or > 64 || h is < 1 or > 64)
                throw new InvalidDataException($"{kind} 폰트 헤더의 글자 크기가 잘못되었습니다 ({w}x{h}).");
            int stride = FontFileNameParser.ComputeFontSize(w, h);
            int bodyLength = file.Length - HeaderLength;
            int count = file[4] | (file[5] << 8);
            if (count == 0) count = bodyLength / stride;
            if (count * stride > bodyLength)
                throw new InvalidDataException($"{kind} 폰트 본문이 헤더의 글자 수({count})보다 짧습니다.");
            return new Glyphs
            {
                Width = w,
                Height = h,
                _first = file[2] | (file[3] << 8),
                _count = count,
                _stride = stride,
                _body = file[HeaderLength..],
            };
        }

        public bool IsLit(char c, int x, int y)
        {
            int index = c - _first;
            if (index < 0 || index >= _count) return false;
            byte row = _body[index * _stride + y * ((Width + 7) / 8) + x / 8];
            return (row & (0x80 >> (x % 8))) != 0;
        }
    }
}
