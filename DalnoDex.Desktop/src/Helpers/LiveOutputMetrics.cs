/*
 * Pure sizing and color math for the live output view. Scales are clamped to 1–20, LED grids map
 * to physical pixel sizes and then to 96-dpi DIPs, and RGB332 frames expand to Bgra32 bytes,
 * either into a new array or into a reused buffer.
 */
namespace DalnoDex.Desktop.Helpers;

/// <summary>라이브 출력 좌표 환산(테스트 가능한 순수 수학).</summary>
public static class LiveOutputMetrics
{
    public const int MinScale = 1;
    public const int MaxScale = 20;
    public const int DefaultScale = 4;

    public static int ClampScale(int scale)
        => Math.Clamp(scale, MinScale, MaxScale);

    /// <summary>물리적 픽셀 크기 = LED × scale.</summary>
    public static (int width, int height) PhysicalSize(int ledWidth, int ledHeight, int scale)
    {
        // Scale 25 clamps to 20, and grid sides below 1 count as 1, so 96×32 at scale 25 gives
        // 1920×640.
        int s = ClampScale(scale);
        return (Math.Max(1, ledWidth) * s, Math.Max(1, ledHeight) * s);
    }

    /// <summary>물리적 픽셀 → DIP(96dpi 기준).</summary>
    public static (double width, double height) ToDip(int physicalWidth, int physicalHeight, double dpiScale)
    {
        // Non-positive DPI scales are treated as 1; e.g. 1920 physical pixels at 1.5 become 1280
        // DIPs.
        if (dpiScale <= 0) dpiScale = 1.0;
        return (physicalWidth / dpiScale, physicalHeight / dpiScale);
    }

    /// <summary>RGB332 프레임을 새 Bgra32 바이트 배열로 변환.</summary>
    public static byte[] Rgb332ToBgra32(byte[] rgb332, int pixelCount)
    {
        var bgra = new byte[Math.Max(0, pixelCount) * 4];
        Rgb332ToBgra32(rgb332, pixelCount, bgra);
        return bgra;
    }

    /// <summary>RGB332 프레임을 주어진 Bgra32 버퍼에 변환 (원본보다 긴 부분은 검정).</summary>
    public static void Rgb332ToBgra32(byte[] rgb332, int pixelCount, byte[] destination)
    {
        ArgumentNullException.ThrowIfNull(rgb332);
        ArgumentNullException.ThrowIfNull(destination);

        if (pixelCount < 0) pixelCount = 0;
        // Only the needed length is checked; bytes past pixelCount*4 are left untouched.
        if (destination.Length < pixelCount * 4)
            throw new ArgumentException("destination too small", nameof(destination));

        for (int i = 0; i < pixelCount; i++)
        {
            byte r = 0, g = 0, b = 0;
            // Pixels past the end of the source frame stay opaque black.
            if (i < rgb332.Length)
            {
                byte c = rgb332[i];
                // The low 3 bits are red, the next 3 green and the top 2 blue, each scaled to
                // 0–255, e.g. 7 → 255.
                r = (byte)((c & 0x07) * 255 / 7);
                g = (byte)(((c >> 3) & 0x07) * 255 / 7);
                b = (byte)(((c >> 6) & 0x03) * 255 / 3);
            }

            int o = i * 4;
            destination[o] = b;
            destination[o + 1] = g;
            destination[o + 2] = r;
            destination[o + 3] = 255;
        }
    }
}
