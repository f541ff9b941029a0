namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// 부모 창 기준 인접 배치 좌표 계산 유틸. 다른 글로벌 상태·UI에 의존하지 않는다.
/// DPI 정규화는 호출부 책임 — 이 메서드는 전달된 픽셀 값만 사용한다.
/// </summary>
public static class AdjacentWindowPlacement
{
    public enum PlacementSide
    {
        Right,
        Left,
        Top,
        TopRightFallback
    }

    public readonly record struct PlacementRect(double X, double Y, double Width, double Height)
    {
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }

    public readonly record struct PlacementResult(double Left, double Top, PlacementSide Side);

    public const double DefaultGap = 10;

    /// <summary>
    /// <paramref name="workArea"/>/<paramref name="main"/>는 둘 다 같은 DPI로 정규화된
    /// 논리 픽셀(DPI 보정은 호출부 책임). 우측→좌측→상단→우상단 우선순위로 배치.
    /// </summary>
    public static PlacementResult Compute(
        PlacementRect workArea, PlacementRect main,
        double previewWidth, double previewHeight, double gap = DefaultGap)
    {
        // 1. 우측
        double rightX = main.Right + gap;
        // The right side is taken only when the whole preview fits horizontally, gap included.
        // Vertically it starts level with main.Y and is clamped into the work area.
        if (rightX >= workArea.X && rightX + previewWidth <= workArea.Right)
            return new PlacementResult(rightX,
                ClampMinWins(main.Y, workArea.Y, workArea.Bottom - previewHeight),
                PlacementSide.Right);

        // 2. 좌측
        double leftX = main.X - gap - previewWidth;
        // This is the same horizontal fit test, mirrored so the preview's right edge sits gap
        // pixels left of main.X.
        if (leftX >= workArea.X && leftX + previewWidth <= workArea.Right)
            return new PlacementResult(leftX,
                ClampMinWins(main.Y, workArea.Y, workArea.Bottom - previewHeight),
                PlacementSide.Left);

        // 3. 상단
        double topY = main.Y - gap - previewHeight;
        // This is reached only when neither side fits. Here the vertical fit decides and X is
        // clamped instead; if even this fails, the preview goes gap pixels in from the top-right
        // corner.
        if (topY >= workArea.Y && topY + previewHeight <= workArea.Bottom)
            return new PlacementResult(
                ClampMinWins(main.X, workArea.X, workArea.Right - previewWidth),
                topY, PlacementSide.Top);

        // 4. 우상단 폴백
        return new PlacementResult(
            ClampMinWins(workArea.Right - previewWidth - gap,
                         workArea.X, workArea.Right - previewWidth),
            ClampMinWins(workArea.Y + gap, workArea.Y, workArea.Bottom - previewHeight),
            PlacementSide.TopRightFallback);
    }

    // max < min 이면 min이 우선 — 창이 작업 영역보다 커도 좌상단은 작업 영역 안에 둔다.
    private static double ClampMinWins(double value, double min, double max)
        => Math.Max(min, Math.Min(value, max));
}
