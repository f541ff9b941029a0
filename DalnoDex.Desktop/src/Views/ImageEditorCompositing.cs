namespace DalnoDex.Desktop.Views;

/// <summary>
/// 이미지 편집기의 합성 규칙 (창 밖의 순수 계산). 캔버스 픽셀은 RGB332, 행 우선 <c>y * width + x</c>;
/// 칠한 층은 <c>[x, y]</c> 배열이고 칠한 칸이 아래 이미지를 덮는다 (<c>BuildCompositeRgb888</c>과 같은 규칙).
/// </summary>
public static class ImageEditorCompositing
{
    /// <summary>화면 좌표 → 칸. 한 칸은 격자선 포함 <paramref name="step"/> 픽셀. 캔버스 밖이면 범위 밖의 값이 그대로 나온다.</summary>
    public static (int cellX, int cellY) ScreenToCell(double x, double y, int step) =>
        ((int)Math.Floor(x / step), (int)Math.Floor(y / step));

    /// <summary>배경 층 위에 칠한 칸을 얹은 새 배열.</summary>
    public static byte[] ApplyPaintLayer(byte[] baseLayer, byte[,] pixelData, bool[,] painted, int width, int height)
    {
        // Cloned so the base layer stays untouched; pixelData and painted must cover at least
        // [width, height].
        var result = (byte[])baseLayer.Clone();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (painted[x, y]) result[y * width + x] = pixelData[x, y];
        return result;
    }

    /// <summary>합성 화면의 한 칸 색. 캔버스 밖이면 null.</summary>
    public static byte? PickColor(byte[] composite, int width, int height, int x, int y) =>
        x < 0 || y < 0 || x >= width || y >= height ? null : composite[y * width + x];

    /// <summary>
    /// 이미지 하나를 칠한 층에 굽는다: 그 이미지가 놓인 영역(캔버스로 잘림)에서 보이는 칸(알파 &gt; 0 — 가장 단순한 기준)을
    /// 그 색으로 칠한 칸으로 바꾼다. 투명한 칸은 원래 칠한 층을 그대로 둔다.
    /// </summary>
    public static void BakeRegion(byte[] rgb332, byte[] alpha, int canvasWidth, int canvasHeight,
        int x, int y, int imageWidth, int imageHeight, byte[,] pixelData, bool[,] painted)
    {
        // Clip to the canvas: x = -2 with an image 5 wide covers only columns 0..2.
        int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
        int x1 = Math.Min(canvasWidth, x + imageWidth), y1 = Math.Min(canvasHeight, y + imageHeight);
        for (int cy = y0; cy < y1; cy++)
            for (int cx = x0; cx < x1; cx++)
            {
                // rgb332 and alpha are canvas-sized buffers with the image already drawn at its
                // offset, so they are indexed by canvas position.
                int i = cy * canvasWidth + cx;
                // Transparent cells keep whatever is already in the paint layer; they are never
                // cleared.
                if (alpha[i] == 0) continue;
                pixelData[cx, cy] = rgb332[i];
                painted[cx, cy] = true;
            }
    }
}
