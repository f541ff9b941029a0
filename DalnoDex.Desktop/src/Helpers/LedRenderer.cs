/*
 * Draws an LED sign preview onto a WPF Canvas as a single bitmap Image. Each call clears the
 * canvas, fills a BGRA byte array dot by dot, overlays a light line every 16 LEDs, and adds the
 * frozen bitmap near the center. Render and RenderRgb332 use fixed 3-pixel dots with 1-pixel gaps.
 * The Fit variants size the dots from the canvas's ActualWidth and ActualHeight, so they need a
 * canvas that has been laid out. Text is drawn as a fixed box shape per character rather than from
 * font data, and RGB332 frames are expanded to 8-bit channels, with pure black shown as dim unlit
 * dots.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalnoDex.Desktop.Helpers;

public static class LedRenderer
{
    private const int PixelSize = 3;
    private const int Gap = 1;
    /// <summary>
    /// Distance from one dot's origin to the next; all fixed-size pixel math uses it.
    /// </summary>
    private const int Step = PixelSize + Gap;

    /// <summary>
    /// Unlike CenterOffset, this takes the caller's step and gap. When the image is larger than the
    /// canvas, the offset is 0 rather than negative, so the image is pinned to the top-left.
    /// </summary>
    public static (double ox, double oy) GetCenterOffset(Canvas canvas, int ledWidth, int ledHeight, int step, int gap)
    {
        int totalW = ledWidth * step + gap;
        int totalH = ledHeight * step + gap;
        double ox = canvas.ActualWidth > totalW ? (canvas.ActualWidth - totalW) / 2.0 : 0;
        double oy = canvas.ActualHeight > totalH ? (canvas.ActualHeight - totalH) / 2.0 : 0;
        return (ox, oy);
    }
    // canvas 중앙에 표시하기 위한 오프셋 계산 (1 padding 포함)
    private static (double ox, double oy) CenterOffset(Canvas canvas, int ledWidth, int ledHeight)
    {
        // Padding is the trailing gap after the last dot, the same value as Gap.
        int padding = 1;
        int totalW = ledWidth * Step + padding;
        int totalH = ledHeight * Step + padding;
        double canvasW = canvas.ActualWidth;
        double canvasH = canvas.ActualHeight;
        double ox = canvasW > totalW ? (canvasW - totalW) / 2.0 : 0;
        double oy = canvasH > totalH ? (canvasH - totalH) / 2.0 : 0;
        return (ox, oy);
    }

    public static void Render(Canvas canvas, int ledWidth, int ledHeight, string text, int colorIndex)
    {
        // The canvas is cleared before the size check, so zero or negative dimensions leave it
        // empty rather than showing a stale image.
        canvas.Children.Clear();
        if (ledWidth <= 0 || ledHeight <= 0) return;

        int padding = 1;
        int imgW = ledWidth * Step + padding;
        int imgH = ledHeight * Step + padding;
        var (ox, oy) = CenterOffset(canvas, ledWidth, ledHeight);

        // 픽셀 배열 (BGRA)
        var pixels = new byte[imgW * imgH * 4];

        // 불투명 알파
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;

        // 모든 LED를 어두운 색(꺼진 상태)으로 먼저 렌더링
        byte bgR = 20, bgG = 20, bgB = 20;
        // Every dot starts as dim gray 20. Gap pixels stay zero bytes with alpha 255, i.e. black.
        for (int ly = 0; ly < ledHeight; ly++)
            for (int lx = 0; lx < ledWidth; lx++)
                FillDot(pixels, imgW, lx, ly, bgR, bgG, bgB);

        // 텍스트 도트
        if (!string.IsNullOrEmpty(text))
        {
            // Out-of-range indices fall back to red.
            var color = colorIndex >= 0 && colorIndex < LedColors.Length
                ? LedColors[colorIndex] : Colors.Red;

            // 8px 폰트
            const int charW = 8;
            // A glyph is 8 LEDs wide and at most 16 tall, centered vertically; e.g. ledHeight 32
            // gives startY 8, while ledHeight 10 gives charH 10 and startY 0.
            int charH = Math.Min(16, ledHeight);
            int startY = Math.Max(0, (ledHeight - charH) / 2);
            int ledX = 0;

            foreach (char ch in text)
            {
                // Line breaks are dropped without advancing, so all text lands on one row.
                if (ch == '\r' || ch == '\n') continue;
                // Drawing stops at the first character that would not fit whole; e.g. ledWidth 20
                // fits two characters at 0 and 8, but a third would need 24.
                if (ledX + charW > ledWidth) break;

                // Spaces take up a cell but draw nothing.
                if (ch != ' ')
                {
                    for (int row = 0; row < charH; row++)
                        for (int col = 0; col < charW; col++)
                        {
                            // Since startY+charH ≤ ledHeight and ledX+8 ≤ ledWidth, every dot
                            // falls inside the image; FillDot relies on this because it has no
                            // bounds check.
                            if (IsPixelSet(ch, col, row, charW, charH))
                                FillDot(pixels, imgW, ledX + col, startY + row, color.R, color.G, color.B);
                        }
                }
                ledX += charW;
            }
        }

        // 모듈별 16x16 그리드 라인 (가느다란 회색)
        DrawModuleGridOnPixels(pixels, imgW, imgH, ledWidth, ledHeight);

        AddBitmapToCanvas(canvas, pixels, imgW, imgH, ox, oy);
    }

    public static void RenderRgb332(Canvas canvas, int ledWidth, int ledHeight, byte[] rgb332)
    {
        canvas.Children.Clear();
        if (ledWidth <= 0 || ledHeight <= 0) return;

        int padding = 1;
        int imgW = ledWidth * Step + padding;
        int imgH = ledHeight * Step + padding;
        var (ox, oy) = CenterOffset(canvas, ledWidth, ledHeight);

        var pixels = new byte[imgW * imgH * 4];

        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;

        for (int ly = 0; ly < ledHeight; ly++)
        {
            for (int lx = 0; lx < ledWidth; lx++)
            {
                int idx = ly * ledWidth + lx;
                byte r, g, b;
                // Frames shorter than the grid leave the trailing LEDs in the unlit color.
                if (idx < rgb332.Length)
                {
                    byte c = rgb332[idx];
                    int br = (c & 0x07);
                    int bg = (c >> 3) & 0x07;
                    int bb = (c >> 6) & 0x03;
                    // Level × 255 / 7 spreads the 3-bit values over 0–255 (1 → 36, 7 → 255);
                    // blue's 2 bits use /3 (1 → 85).
                    r = (byte)(br * 255 / 7);
                    g = (byte)(bg * 255 / 7);
                    b = (byte)(bb * 255 / 3);
                }
                else
                {
                    byte bgRaw = 20;
                    b = bgRaw; g = bgRaw; r = bgRaw;
                }
                // Any color below 30 on every channel is shown as unlit gray 20. Every nonzero
                // level is at least 36, so only code 0 is caught, becoming 20,20,20 instead of
                // black.
                if (r < 30 && g < 30 && b < 30)
                {
                    byte bgRaw = 20;
                    b = bgRaw; g = bgRaw; r = bgRaw;
                }
                FillDot(pixels, imgW, lx, ly, r, g, b);
            }
        }

        DrawModuleGridOnPixels(pixels, imgW, imgH, ledWidth, ledHeight);

        AddBitmapToCanvas(canvas, pixels, imgW, imgH, ox, oy);
    }

    public static void RenderRgb332Fit(Canvas canvas, int ledWidth, int ledHeight, byte[] rgb332, int margin = 8)
    {
        canvas.Children.Clear();
        if (ledWidth <= 0 || ledHeight <= 0) return;

        double availW = canvas.ActualWidth - margin * 2;
        double availH = canvas.ActualHeight - margin * 2;
        // With fewer than 10 usable pixels the canvas stays empty, whereas RenderFit falls back to
        // the fixed-size Render.
        if (availW < 10 || availH < 10) return;

        // This finds the largest dot for which ledWidth steps plus one gap still fit. E.g. a
        // 400×200 canvas, margin 8 and 96×32 LEDs give availW 384 → (int)(383/96)−1 = 2 and availH
        // 184 → (int)(183/32)−1 = 4, so dots are 2 pixels.
        int maxDotW = (int)((availW - 1) / ledWidth) - 1;
        int maxDotH = (int)((availH - 1) / ledHeight) - 1;
        // The floor of 1 lets the image outgrow a very small canvas. Offsets are not clamped here,
        // so ox and oy then go negative to center the overflow.
        int dotSize = Math.Max(1, Math.Min(maxDotW, maxDotH));
        int gap = 1;
        int step = dotSize + gap;

        int imgW = ledWidth * step + gap;
        int imgH = ledHeight * step + gap;
        // In the example above, imgW is 96×3+1 = 289, so ox = (400−289)/2 = 55.5.
        double ox = (canvas.ActualWidth - imgW) / 2.0;
        double oy = (canvas.ActualHeight - imgH) / 2.0;

        var pixels = new byte[imgW * imgH * 4];
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;

        for (int ly = 0; ly < ledHeight; ly++)
        {
            for (int lx = 0; lx < ledWidth; lx++)
            {
                int idx = ly * ledWidth + lx;
                byte r, g, b;
                if (idx < rgb332.Length)
                {
                    byte c = rgb332[idx];
                    int br = (c & 0x07);
                    int bg2 = (c >> 3) & 0x07;
                    int bb = (c >> 6) & 0x03;
                    r = (byte)(br * 255 / 7);
                    g = (byte)(bg2 * 255 / 7);
                    b = (byte)(bb * 255 / 3);
                }
                else
                {
                    byte bgRaw = 20;
                    b = bgRaw; g = bgRaw; r = bgRaw;
                }
                if (r < 30 && g < 30 && b < 30)
                { byte bgRaw = 20; b = bgRaw; g = bgRaw; r = bgRaw; }

                FillDotDynamic(pixels, imgW, lx, ly, dotSize, gap, step, r, g, b);
            }
        }

        DrawModuleGridDynamic(pixels, imgW, imgH, ledWidth, ledHeight, step, gap);
        AddBitmapToCanvas(canvas, pixels, imgW, imgH, ox, oy);
    }

    public static void RenderFit(Canvas canvas, int ledWidth, int ledHeight, string text, int colorIndex, int margin = 8)
    {
        canvas.Children.Clear();
        if (ledWidth <= 0 || ledHeight <= 0) return;

        double availW = canvas.ActualWidth - margin * 2;
        double availH = canvas.ActualHeight - margin * 2;
        // When there is too little room, this falls back to fixed 3-pixel dots instead of drawing
        // nothing.
        if (availW < 10 || availH < 10) { Render(canvas, ledWidth, ledHeight, text, colorIndex); return; }

        // Calculate max dot size that fits: (availW - 1) / ledWidth >= ps+1
        int maxDotW = (int)((availW - 1) / ledWidth) - 1;
        int maxDotH = (int)((availH - 1) / ledHeight) - 1;
        int dotSize = Math.Max(1, Math.Min(maxDotW, maxDotH));
        int gap = 1;
        int step = dotSize + gap;

        int imgW = ledWidth * step + gap;
        int imgH = ledHeight * step + gap;
        double ox = (canvas.ActualWidth - imgW) / 2.0;
        double oy = (canvas.ActualHeight - imgH) / 2.0;

        // BGRA pixels
        var pixels = new byte[imgW * imgH * 4];
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;

        // Dark background
        byte bgR2 = 20, bgG2 = 20, bgB2 = 20;
        for (int ly = 0; ly < ledHeight; ly++)
            for (int lx = 0; lx < ledWidth; lx++)
                FillDotDynamic(pixels, imgW, lx, ly, dotSize, gap, step, bgR2, bgG2, bgB2);

        // Text
        if (!string.IsNullOrEmpty(text))
        {
            var color = colorIndex >= 0 && colorIndex < LedColors.Length
                ? LedColors[colorIndex] : Colors.Red;

            // 8px 폰트
            const int charW = 8;
            int charH = Math.Min(16, ledHeight);
            int startY = Math.Max(0, (ledHeight - charH) / 2);
            int ledX = 0;

            foreach (char ch in text)
            {
                if (ch == '\r' || ch == '\n') continue;
                if (ledX + charW > ledWidth) break;

                if (ch != ' ')
                {
                    for (int row = 0; row < charH; row++)
                        for (int col = 0; col < charW; col++)
                        {
                            if (IsPixelSet(ch, col, row, charW, charH))
                                FillDotDynamic(pixels, imgW, ledX + col, startY + row, dotSize, gap, step, color.R, color.G, color.B);
                        }
                }
                ledX += charW;
            }
        }

        DrawModuleGridDynamic(pixels, imgW, imgH, ledWidth, ledHeight, step, gap);
        AddBitmapToCanvas(canvas, pixels, imgW, imgH, ox, oy);
    }

    /// <summary>
    /// Same layout as FillDot, but with a caller-given dot size ps and step. Writes past the array
    /// end are skipped, and alpha is left as initialized.
    /// </summary>
    private static void FillDotDynamic(byte[] pixels, int stride, int ledX, int ledY,
        int ps, int gap, int step, byte r, byte g, byte b)
    {
        int basePx = gap + ledX * step;
        int baseY = gap + ledY * step;

        for (int py = 0; py < ps; py++)
        {
            int row = (baseY + py) * stride;
            for (int px = 0; px < ps; px++)
            {
                int idx = (row + basePx + px) * 4;
                if (idx + 2 < pixels.Length)
                {
                    pixels[idx] = b;
                    pixels[idx + 1] = g;
                    pixels[idx + 2] = r;
                }
            }
        }
    }

    /// <summary>
    /// Same as DrawModuleGridOnPixels, but positioned with the dynamic step and gap.
    /// </summary>
    private static void DrawModuleGridDynamic(byte[] pixels, int imgW, int imgH,
        int ledWidth, int ledHeight, int step, int gap)
    {
        int sep = 16; // 16 LED(모듈) 간격으로 구분선

        for (int lx = sep; lx < ledWidth; lx += sep)
        {
            // Picks the gap column just before LED lx. With gap 1, gap + lx*step − 0.5 truncates
            // to lx*step; e.g. lx 16 and step 3 give x 48, the pixel before dot 16 at x 49.
            int px = (int)(gap + lx * step - gap * 0.5);
            if (px < 0 || px >= imgW) continue;
            for (int y = 0; y < imgH; y++)
            {
                int idx = (y * imgW + px) * 4;
                if (idx + 2 < pixels.Length)
                {
                    // White at alpha 120 over a black gap gives 120, a mid gray; over a lit dot it
                    // brightens the dot instead.
                    pixels[idx] = BlendByte(255, pixels[idx], 120);
                    pixels[idx + 1] = BlendByte(255, pixels[idx + 1], 120);
                    pixels[idx + 2] = BlendByte(255, pixels[idx + 2], 120);
                }
            }
        }
        for (int ly = sep; ly < ledHeight; ly += sep)
        {
            int py = (int)(gap + ly * step - gap * 0.5);
            if (py < 0 || py >= imgH) continue;
            for (int x = 0; x < imgW; x++)
            {
                int idx = (py * imgW + x) * 4;
                if (idx + 2 < pixels.Length)
                {
                    pixels[idx] = BlendByte(255, pixels[idx], 120);
                    pixels[idx + 1] = BlendByte(255, pixels[idx + 1], 120);
                    pixels[idx + 2] = BlendByte(255, pixels[idx + 2], 120);
                }
            }
        }
    }

    /// <summary>
    /// Index 0 is black, so colorIndex 0 gives text dots darker than the unlit gray 20.
    /// </summary>
    private static readonly Color[] LedColors = { Colors.Black, Colors.Red, Colors.Lime, Colors.Yellow, Colors.Blue, Colors.Magenta, Colors.Cyan, Colors.White };

    /// <summary>
    /// Writes a PixelSize square for LED (ledX, ledY). stride is the image width in pixels, not
    /// bytes, and the index is multiplied by 4 afterwards. There is no bounds check, so callers
    /// must keep coordinates inside the grid.
    /// </summary>
    private static void FillDot(byte[] pixels, int stride, int ledX, int ledY, byte r, byte g, byte b)
    {
        int basePx = Gap + ledX * Step;
        int baseY = Gap + ledY * Step;

        for (int py = 0; py < PixelSize; py++)
        {
            int row = (baseY + py) * stride;
            for (int px = 0; px < PixelSize; px++)
            {
                int idx = (row + basePx + px) * 4;
                pixels[idx] = b;
                pixels[idx + 1] = g;
                pixels[idx + 2] = r;
            }
        }
    }

    private static void DrawModuleGridOnPixels(byte[] pixels, int imgW, int imgH, int ledWidth, int ledHeight)
    {
        // 모듈(16 LED)마다 구분선
        int sep = 16;

        for (int lx = sep; lx < ledWidth; lx += sep)
        {
            // For lx 16 this gives (int)(1+64−0.5) = 64, the gap column just left of dot 16, which
            // starts at x 65.
            int px = (int)(Gap + lx * Step - 0.5);
            if (px < 0 || px >= imgW) continue;
            for (int y = 0; y < imgH; y++)
            {
                int idx = (y * imgW + px) * 4;
                if (idx + 2 < pixels.Length)
                {
                    pixels[idx] = BlendByte(255, pixels[idx], 120);
                    pixels[idx + 1] = BlendByte(255, pixels[idx + 1], 120);
                    pixels[idx + 2] = BlendByte(255, pixels[idx + 2], 120);
                }
            }
        }
        // Horizontal lines follow the same rule for every 16th row.
        for (int ly = sep; ly < ledHeight; ly += sep)
        {
            int py = (int)(Gap + ly * Step - 0.5);
            if (py < 0 || py >= imgH) continue;
            for (int x = 0; x < imgW; x++)
            {
                int idx = (py * imgW + x) * 4;
                if (idx + 2 < pixels.Length)
                {
                    pixels[idx] = BlendByte(255, pixels[idx], 120);
                    pixels[idx + 1] = BlendByte(255, pixels[idx + 1], 120);
                    pixels[idx + 2] = BlendByte(255, pixels[idx + 2], 120);
                }
            }
        }
    }

    /// <summary>
    /// Integer blend of fg over bg with a 0–255 alpha; e.g. fg 255, bg 20 and alpha 120 give
    /// (30600+2700)/255 = 130.
    /// </summary>
    private static byte BlendByte(byte fg, byte bg, byte alpha)
    {
        return (byte)((fg * alpha + bg * (255 - alpha)) / 255);
    }

    /// <summary>
    /// The stride is w*4 because the array is tightly packed BGRA. Freeze makes the finished bitmap
    /// immutable.
    /// </summary>
    private static void AddBitmapToCanvas(Canvas canvas, byte[] pixels, int w, int h, double ox, double oy)
    {
        var bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        bmp.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
        bmp.Freeze();

        var img = new Image { Source = bmp, Width = w, Height = h };
        // Nearest-neighbor scaling keeps dot edges hard if WPF scales the image, e.g. at a DPI
        // other than 96.
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
        Canvas.SetLeft(img, ox);
        Canvas.SetTop(img, oy);
        canvas.Children.Add(img);
    }

    /// <summary>
    /// Apart from the range below, every non-space character draws the same box outline with a
    /// shorter middle bar. For w 8, h 16 that is rows 1 and 14 at columns 1–6, columns 1 and 6 at
    /// rows 1–14, and row 8 at columns 2–5.
    /// </summary>
    private static bool IsPixelSet(char ch, int px, int py, int w, int h)
    {
        // 한글 복합문자: 간소화 (가장자리+중앙)
        if (ch >= '\uAC00' && ch <= '\uD7AF')
        {
            // Characters in U+AC00–U+D7AF get a heavier frame inside the 1-pixel margin: for w 8,
            // h 16 that lights rows 1–2 and 13–14, columns 1–2 and 5–6, plus row 8.
            return px >= 1 && px < w - 1 && py >= 1 && py < h - 1 &&
                   (py <= 2 || py >= h - 3 || px <= 2 || px >= w - 3 || py == h / 2);
        }

        // The top and bottom rows are tested first, so corner pixels are decided by the row test.
        if (py == 1 || py == h - 2) return px >= 1 && px < w - 1;
        if (px == 1 || px == w - 2) return py >= 1 && py < h - 1;
        if (py == h / 2) return px >= 2 && px < w - 2;
        return false;
    }
}
