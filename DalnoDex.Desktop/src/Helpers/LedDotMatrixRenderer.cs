/*
 * Renders an LED dot matrix into a WPF WriteableBitmap. Create allocates a bitmap sized for the
 * grid and paints all of it dark gray. Update later paints only the dot interiors from an RGB332
 * frame. Gaps between dots are not touched after Create, so Create must run first with the same
 * ledW, ledH, scale and gap that Update receives. A weak per-bitmap cache of the previous frame
 * lets Update skip unchanged LEDs and send one dirty rect that covers only what changed.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// 램프점 이미지를 WriteableBitmap에 그려 라이브 출력용 이미지를 만듭니다.
/// </summary>
public static class LedDotMatrixRenderer
{
    // 프레임 버퍼가 바뀌면 변경분만 갱신하기 위해 이전 프레임 캐시 보관
    private static readonly ConditionalWeakTable<WriteableBitmap, byte[]> _lastFrames = new();

    // scale = LED 한 점당 비트맵 픽셀 수
    public static unsafe WriteableBitmap Create(int ledW, int ledH, int scale, int gap = 1)
    {
        if (ledW <= 0 || ledH <= 0 || scale <= 0)
            throw new ArgumentException("invalid dimensions", nameof(scale));

        // Each LED takes scale pixels plus a gap, and one extra gap closes the far edge; e.g.
        // ledW=2, scale=3, gap=1 gives step 4 and width 9, with gaps at x 0, 4 and 8.
        int step = scale + gap;
        int bmpW = ledW * step + gap;
        int bmpH = ledH * step + gap;

        // Bgra32 (실제 바이트 저장 순서는 B,G,R,A)
        var bmp = new WriteableBitmap(bmpW, bmpH, 96, 96, PixelFormats.Bgra32, null);

        // Back-buffer writes and AddDirtyRect must happen between Lock and Unlock; the finally
        // keeps the bitmap from staying locked if a write throws.
        bmp.Lock();
        try
        {
            byte* buf = (byte*)bmp.BackBuffer;
            int stride = bmp.BackBufferStride;
            for (int y = 0; y < bmpH; y++)
            {
                byte* row = buf + y * stride;
                for (int x = 0; x < bmpW; x++)
                {
                    // Gray 24 is what every gap keeps afterwards, because Update writes only
                    // inside dots.
                    row[x * 4]     = 24;  // B
                    row[x * 4 + 1] = 24;  // G
                    row[x * 4 + 2] = 24;  // R
                    row[x * 4 + 3] = 255; // A
                }
            }
            bmp.AddDirtyRect(new Int32Rect(0, 0, bmpW, bmpH));
        }
        finally
        {
            bmp.Unlock();
        }

        return bmp;
    }

    public static unsafe void Update(WriteableBitmap target, byte[] rgb332,
                                     int ledW, int ledH, int scale, int gap = 1)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(rgb332);

        // Only the minimum length is checked, and extra bytes are ignored. scale and gap are not
        // validated here and must match the values given to Create, or the dots land off the
        // layout Create painted.
        if (rgb332.Length < ledW * ledH)
            throw new ArgumentException("rgb332 too small", nameof(rgb332));

        int step = scale + gap;
        int bmpW = ledW * step + gap;
        int bmpH = ledH * step + gap;
        int n = ledW * ledH;

        // 델타 갱신: 직전 프레임과 비교해 바뀐 LED만 다시 그림.
        bool hasPrev = _lastFrames.TryGetValue(target, out byte[]? prev) && prev.Length == n;

        // Inverted bounds mean nothing has changed yet; the check before AddDirtyRect relies on
        // this.
        int minX = ledW, maxX = -1, minY = ledH, maxY = -1;

        target.Lock();
        try
        {
            byte* buf = (byte*)target.BackBuffer;
            int stride = target.BackBufferStride;

            // LED 도트 영역만 갱신 (간격선은 Create에서 한 번만 그림)
            for (int ly = 0; ly < ledH; ly++)
            {
                for (int lx = 0; lx < ledW; lx++)
                {
                    int idx = ly * ledW + lx;
                    byte pixel = rgb332[idx];

                    // 변경 없는 LED는 건드리지 않음
                    if (hasPrev && prev![idx] == pixel)
                        continue;

                    if (lx < minX) minX = lx; if (lx > maxX) maxX = lx;
                    if (ly < minY) minY = ly; if (ly > maxY) maxY = ly;

                    // Bits 0–2 are red, 3–5 green and 6–7 blue. The 3-bit levels scale by 36 (7 →
                    // 252) and the 2-bit level by 85 (3 → 255).
                    byte r8 = (byte)((pixel & 0x07) * 36);
                    byte g8 = (byte)(((pixel >> 3) & 0x07) * 36);
                    byte b8 = (byte)(((pixel >> 6) & 0x03) * 85);

                    int x0 = gap + lx * step;
                    int y0 = gap + ly * step;
                    for (int sy = 0; sy < scale; sy++)
                    {
                        byte* row = buf + (y0 + sy) * stride + x0 * 4;
                        for (int sx = 0; sx < scale; sx++)
                        {
                            row[sx * 4]     = b8;
                            row[sx * 4 + 1] = g8;
                            row[sx * 4 + 2] = r8;
                            row[sx * 4 + 3] = 255;
                        }
                    }
                }
            }

            // 변경된 LED 영역만 dirty rect로 전송
            if (maxX >= minX && maxY >= minY)
            {
                // The rect spans whole steps from the first changed dot, so it also covers the gap
                // after the last one; e.g. ledW=4, scale=3, gap=1 with changes at lx 1–2 gives dx
                // 5 and dw min(17−5, 8) = 8. Math.Min keeps it inside the bitmap.
                int dx = gap + minX * step;
                int dy = gap + minY * step;
                int dw = Math.Min(bmpW - dx, (maxX - minX + 1) * step);
                int dh = Math.Min(bmpH - dy, (maxY - minY + 1) * step);
                target.AddDirtyRect(new Int32Rect(dx, dy, dw, dh));
            }
        }
        finally
        {
            target.Unlock();
        }

        // 다음 프레임 비교용 스냅샷
        if (hasPrev && prev!.Length == n)
            Array.Copy(rgb332, prev, n); // 버퍼 재사용 (할당 없음)
        else
            _lastFrames.AddOrUpdate(target, (byte[])rgb332.Clone());
    }
}
