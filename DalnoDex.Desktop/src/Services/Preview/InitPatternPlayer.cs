using System;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// 전송 전 초기화 실행: 16×16 셀을 가로 → 세로 → 우상향 대각선 순서로 켠다.
///
/// 가로 단계는 각 셀의 한 행(0~15)을, 세로 단계는 각 셀의 한 열(15~0, 오른쪽에서 왼쪽)을 스텝마다
/// 하나씩 켜며 각각 16스텝이다. 대각선 단계는 각 셀 안에서 행+열이 스텝 값(0~30)인 픽셀을 켠다.
/// 단계 사이에는 화면 변화 없는 대기가 있다.
/// </summary>
public sealed class InitPatternPlayer
{
    public const int CellSize = 16;

    // 16스텝 × 130ms = 2,080ms.
    public const int HorizontalStepMs = 130;
    // 16스텝 × 130ms = 2,080ms.
    public const int VerticalStepMs = 130;
    // 31스텝 × 156ms = 4,836ms.
    public const int DiagonalStepMs = 156;
    public const int PhaseGapMs = 600;
    /// <summary>
    /// Must equal CellSize, because the step is used as a row offset and as 15 minus a column
    /// offset inside a cell.
    /// </summary>
    public const int LineSteps = 16;
    /// <summary>
    /// Row plus column inside a 16-pixel cell ranges from 0 to 30, hence 31 steps.
    /// </summary>
    public const int DiagonalSteps = 31;
    public const byte LineColor = 0xFF;

    private int _rows;
    private int _cols;
    private long _elapsedMs;
    /// <summary>
    /// Zero means no tick has happened since the last Reset or Clear.
    /// </summary>
    private int _lastTickMs;

    /// <summary>콘텐츠가 설정되어 재생 중인지(Tick 대상) 여부.</summary>
    public bool HasContent => _rows > 0 && _cols > 0;

    /// <summary>렌더 캔버스 폭(px). 미설정이면 0.</summary>
    public int CanvasWidth => _cols * CellSize;

    /// <summary>렌더 캔버스 높이(px). 미설정이면 0.</summary>
    public int CanvasHeight => _rows * CellSize;

    /// <summary>초기화 패턴을 첫 프레임부터 다시 재생한다.</summary>
    public void Reset(int rows, int cols)
    {
        _rows = Math.Max(0, rows);
        _cols = Math.Max(0, cols);
        _elapsedMs = 0;
        _lastTickMs = 0;
    }

    /// <summary>콘텐츠 해제 — 다음 <see cref="Tick"/>부터 재생하지 않는다.</summary>
    public void Clear()
    {
        _rows = 0;
        _cols = 0;
        _elapsedMs = 0;
        _lastTickMs = 0;
    }

    /// <summary>
    /// 단계 진행의 유일한 진입점(wall-clock delta).
    /// 화면에 새로 표시할 프레임이 있으면 true를 반환한다.
    /// </summary>
    public bool Tick()
    {
        if (!HasContent)
            return false;
        var now = Environment.TickCount;
        // The first tick after Reset or Clear advances nothing. The int subtraction still gives
        // the right difference across TickCount wrap-around, and negative values clamp to 0.
        var delta = _lastTickMs == 0 ? 0 : Math.Max(0, now - _lastTickMs);
        _lastTickMs = now;
        return TickInternal(delta);
    }

    /// <summary>테스트용 단계 진행 — 지정 ms만큼 진행해 가시 프레임 변화 여부를 반환한다.</summary>
    internal bool TickInternal(int deltaMs)
    {
        if (!HasContent)
            return false;
        var before = CurrentFrameKey();
        _elapsedMs += Math.Max(0, deltaMs);
        var after = CurrentFrameKey();
        // Gaps carry distinct indices 0, 1 and 2, so entering each gap also counts as a change.
        return after.Phase != before.Phase || after.FrameIndex != before.FrameIndex;
    }

    public enum Phase { Horizontal, Vertical, Diagonal, Gap }

    /// <summary>
    /// 2,080 + 600 + 2,080 + 600 + 4,836 + 600 = 10,796 ms per cycle.
    /// </summary>
    public static long CycleMs =>
        ((long)LineSteps * HorizontalStepMs) + PhaseGapMs +
        ((long)LineSteps * VerticalStepMs) + PhaseGapMs +
        ((long)DiagonalSteps * DiagonalStepMs) + PhaseGapMs;

    /// <summary>현재 단계와 그 단계의 스텝.</summary>
    public (Phase Phase, int Step) CurrentFrame()
    {
        var key = CurrentFrameKey();
        return (key.Phase, key.FrameIndex);
    }

    private (Phase Phase, int FrameIndex) CurrentFrameKey()
    {
        // The modulo makes the pattern repeat until Clear.
        var cycleOffset = _elapsedMs % CycleMs;

        const long horizontalCycleMs = LineSteps * (long)HorizontalStepMs;
        const long verticalCycleMs = LineSteps * (long)VerticalStepMs;
        const long diagonalCycleMs = DiagonalSteps * (long)DiagonalStepMs;

        if (cycleOffset < horizontalCycleMs)
            return (Phase.Horizontal, (int)(cycleOffset / HorizontalStepMs));
        cycleOffset -= horizontalCycleMs;
        if (cycleOffset < PhaseGapMs)
            return (Phase.Gap, 0);
        cycleOffset -= PhaseGapMs;

        if (cycleOffset < verticalCycleMs)
            return (Phase.Vertical, (int)(cycleOffset / VerticalStepMs));
        cycleOffset -= verticalCycleMs;
        if (cycleOffset < PhaseGapMs)
            return (Phase.Gap, 1);
        cycleOffset -= PhaseGapMs;

        if (cycleOffset < diagonalCycleMs)
            return (Phase.Diagonal, (int)(cycleOffset / DiagonalStepMs));
        return (Phase.Gap, 2);
    }

    /// <summary>
    /// 현재 스텝의 캔버스(RGB332, 스캔라인 top-down). 각 셀에서 현재 스텝의 선만 켠다.
    /// 콘텐츠가 없으면 null.
    /// </summary>
    public byte[]? RenderCurrentFrame()
    {
        if (!HasContent)
            return null;

        var w = CanvasWidth;
        var h = CanvasHeight;
        // One byte per pixel; unlit pixels stay 0.
        var pixels = new byte[w * h];

        var frame = CurrentFrameKey();
        switch (frame.Phase)
        {
            case Phase.Horizontal:
                for (var r = 0; r < _rows; r++)
                {
                    var y = r * CellSize + frame.FrameIndex;
                    Array.Fill(pixels, LineColor, y * w, w);
                }
                break;
            case Phase.Vertical:
                for (var c = 0; c < _cols; c++)
                {
                    // Step 0 is the rightmost column of each cell. For example, cell column 1 at
                    // step 0 lights canvas column 31.
                    var computedCol = c * CellSize + (15 - frame.FrameIndex);
                    for (var y = 0; y < h; y++)
                        pixels[y * w + computedCol] = LineColor;
                }
                break;
            case Phase.Diagonal:
                for (var r = 0; r < _rows; r++)
                {
                    for (var c = 0; c < _cols; c++)
                    {
                        var baseCol = c * CellSize;
                        var baseRow = r * CellSize;
                        // Clamping keeps step minus col within 0..15. For example, step 20 lights
                        // columns 5..15 on rows 15..5 of each cell.
                        var firstCol = Math.Max(0, frame.FrameIndex - 15);
                        var lastCol = Math.Min(15, frame.FrameIndex);
                        for (var col = firstCol; col <= lastCol; col++)
                        {
                            var canvasRow = baseRow + frame.FrameIndex - col;
                            var canvasCol = baseCol + col;
                            pixels[canvasRow * w + canvasCol] = LineColor;
                        }
                    }
                }
                break;
            default:
                // Gap: 화면 변화 없이 다음 단계를 기다린다.
                break;
        }

        return pixels;
    }
}
