using DibdProtocol.Model;
using NorbeVik.Core.Models;
using NorbeVik.Core.Rendering;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>블록 단위 마키 재생기.
/// <para>블록마다 스크롤 → 홀드 페이즈를 반복하며, 현재 프레임의 dstX 를 계산해 텍스트 영역을 렌더링한다.
/// TickInternal(int) 은 경과 시간을 직접 주입할 수 있도록 internal 로 둔다.</para>
/// </summary>
public sealed class BlockMarqueePlayer : IPreviewSectionPlayer
{
    /// <summary>홀드 시간 상한 (ms)</summary>
    public const int HoldCapMs = 10000;
    /// <summary>프레임 간격 (~60 FPS): 17ms</summary>
    public const int FrameIntervalMs = 17;
    /// <summary>속도 보정: Speed × 보정값 = 1px 이동에 걸리는 ms</summary>
    public const double SpeedCalibration = 3.3333333333333335;

    private DisplayMessageSpec? _spec;
    private FontGroupRenderers? _renderers;
    private int _canvasW, _canvasH, _areaW;
    private (int Ax, int Ay, int AW, int AH) _area;
    private bool _isMoveHorizontal;

    private int _blockCount = 1;
    private int _scrollAccumMs, _scrollFrames = 1;
    private int _holdAccumMs, _holdFrames = 1, _holdTotalMs;
    private int _msPerPx = 1;
    private int _lastTickMs;

    public enum Phase { Scroll, Hold }
    private Phase _phase = Phase.Scroll;
    private int _phaseFrame, _anchorIdx;

    /// <summary>사이클 끝에서 멈춰 <see cref="RestartCycle"/> 을 기다릴지 여부.</summary>
    public bool WaitAtCycleEnd { get; set; }

    private bool _waitingCycleSync;

    /// <summary>
    /// 사이클 끝에서 대기 중이거나 재생할 내용이 없으면 참.
    /// </summary>
    public bool CycleCompleted =>
        _waitingCycleSync || _spec is null || _blockCount == 0;

    public Phase CurrentPhase => _phase;
    /// <summary>UI 진단용: 현재 페이즈 내 프레임 인덱스.</summary>
    public int PhaseFrame => _phaseFrame;
    /// <summary>UI 진단용: 현재 앵커(블록) 인덱스.</summary>
    public int AnchorIdx => _anchorIdx;
    /// <summary>UI 진단용: 텍스트 블록 개수.</summary>
    public int BlockCount => _blockCount;

    public int ScrollFrames => _scrollFrames;
    public int HoldFrames => _holdFrames;
    public int MsPerPx => _msPerPx;
    /// <summary>UI 진단용: 스크롤 페이즈의 누적 ms.</summary>
    public int ScrollAccumMs => _scrollAccumMs;

    public void Reset(DisplayMessageSpec? spec, FontGroupRenderers? renderers, int canvasW, int canvasH, out int cappedHoldMs)
    {
        _spec = spec;
        _renderers = renderers;
        _canvasW = canvasW;
        _canvasH = canvasH;
        _phase = Phase.Scroll;
        _phaseFrame = 0;
        _anchorIdx = 0;
        _waitingCycleSync = false;
        cappedHoldMs = 0;

        if (spec is null || canvasW <= 0 || canvasH <= 0)
        {
            // With zero blocks, CycleCompleted reports true.
            _blockCount = 0;
            _scrollFrames = _holdFrames = 1;
            _isMoveHorizontal = false;
            _area = (0, 0, 0, 0);
            return;
        }

        var effect = EffectDecoder.DecodeHexByte(spec.Header.EffectIn);
        _isMoveHorizontal = effect.Type == EffectType.Move && (effect.Direction == 0 || effect.Direction == 1);

        var a = BoardRenderer.GetTextArea(spec, canvasW, canvasH);
        var (ax, ay, aw, ah) = a;
        _area = a;
        // If the text area has no width, the canvas width is used instead.
        _areaW = aw > 0 ? aw : canvasW;
        _blockCount = BoardRenderer.CountTextBlocks(spec, renderers, canvasW, canvasH);

        // Speed times the calibration, rounded to whole ms per pixel, at least 1. Speed 3 gives 10
        // ms/px and Speed 0 gives 1 ms/px.
        _msPerPx = Math.Max(1, (int)Math.Round(spec.Header.Speed * SpeedCalibration));
        _scrollAccumMs = 0;
        // Horizontal moves step one pixel per frame through frames 0..areaW. Other effects take a
        // single step before Hold.
        _scrollFrames = _isMoveHorizontal ? _areaW + 1 : 1;

        int hold = Math.Min(BcdDecoder.HoldTimeToMilliseconds(spec.Header.HoldTime), HoldCapMs);
        cappedHoldMs = hold;
        // This is at least 1 ms, so a zero hold ends on the first tick whose delta is 1 ms or
        // more.
        _holdTotalMs = Math.Max(1, hold);
        // This count is for display only; 1000 ms / 17 gives 58 frames. Hold ends on _holdTotalMs.
        _holdFrames = Math.Max(1, hold / FrameIntervalMs);
        _holdAccumMs = 0;
        _lastTickMs = 0;
    }

    public void Tick()
    {
        if (_spec is null) return;
        if (_waitingCycleSync) return;
        var now = Environment.TickCount;
        // The first tick after Reset, RestartCycle or ResetClock counts as one nominal frame. A
        // negative difference from TickCount wrapping counts as 0.
        int delta = _lastTickMs == 0 ? FrameIntervalMs : Math.Max(0, now - _lastTickMs);
        _lastTickMs = now;
        TickInternal(delta);
    }

    internal void TickInternal(int deltaMs)
    {
        if (_spec is null) return;
        if (_waitingCycleSync) return;

        if (_phase == Phase.Scroll)
        {
            _scrollAccumMs += deltaMs;
            // A large delta can advance several pixels in one call, and leftover ms carry into the
            // next tick.
            while (_scrollAccumMs >= _msPerPx)
            {
                _scrollAccumMs -= _msPerPx;
                _phaseFrame++;
                if (_phaseFrame < _scrollFrames) continue;

                // 스크롤 프레임 끝: 남은 블록이 있으면 홀드 페이즈로 넘어간다.
                if (_anchorIdx < _blockCount)
                {
                    _phaseFrame = 0;
                    // Any scroll time left over is dropped when Hold starts, so the hold is timed
                    // from zero.
                    _scrollAccumMs = 0;
                    _phase = Phase.Hold;   // 현재 블록을 홀드한 뒤, 다음 블록으로 진행
                    _holdAccumMs = 0;
                    return;
                }
                // 모든 블록이 지나감: 사이클 끝.
                if (WaitAtCycleEnd)
                {
                    // 마지막 스크롤 프레임에 멈춘 채 RestartCycle 을 기다린다.
                    _waitingCycleSync = true;
                    // This keeps dstX at the final scroll-out position for the whole wait.
                    _phaseFrame = _scrollFrames - 1;
                    _scrollAccumMs = 0;
                    return;
                }
                _phaseFrame = 0;
                _scrollAccumMs = 0;
                _anchorIdx = 0;
                _phase = Phase.Scroll;
                return;
            }
            return;
        }

        _holdAccumMs += deltaMs;
        _phaseFrame = _holdAccumMs / FrameIntervalMs;
        if (_holdAccumMs >= _holdTotalMs)
        {
            // 마지막 블록의 홀드가 끝나면 사이클 끝
            // (Horizontal Move 제외: 마지막 블록도 스크롤 아웃해야 하므로 앵커를 넘긴다).
            if (!_isMoveHorizontal && WaitAtCycleEnd && _anchorIdx == _blockCount - 1)
            {
                // 홀드 상태(앵커 마지막)를 유지한 채 RestartCycle 을 기다린다.
                _waitingCycleSync = true;
                _holdAccumMs = _holdTotalMs;
                return;
            }
            _phaseFrame = 0;
            _holdAccumMs = 0;
            _phase = Phase.Scroll;
            _scrollAccumMs = 0;
            // Horizontal Move: 다음 블록으로 진행(마지막 뒤에는 스크롤 아웃 후 사이클 끝).
            // 그 외: 블록을 순환한다.
            if (_isMoveHorizontal)
            {
                // After the last block, _anchorIdx equals _blockCount. The next scroll then
                // carries the last block out and ends the cycle.
                _anchorIdx++;
            }
            else
            {
                // Max(1) keeps the modulo defined with zero blocks. Because non-horizontal anchors
                // wrap, the cycle end in the scroll branch is reached only by horizontal moves.
                _anchorIdx = (_anchorIdx + 1) % Math.Max(1, _blockCount);
            }
        }
    }

    internal void ResetClock() => _lastTickMs = 0;

    public void RestartCycle()
    {
        // This does nothing unless the player is waiting at cycle end.
        if (!_waitingCycleSync) return;
        _waitingCycleSync = false;
        _anchorIdx = 0;
        _phase = Phase.Scroll;
        _phaseFrame = 0;
        _scrollAccumMs = 0;
        _holdAccumMs = 0;
        // Cleared so the first tick after the wait counts a nominal frame rather than the time
        // spent waiting.
        _lastTickMs = 0;
    }

    public int CurrentDstX()
    {
        if (_spec is null) return 0;
        // Non-horizontal effects show block k shifted left by k area widths, in Hold as well.
        if (!_isMoveHorizontal)
            return -_anchorIdx * _areaW;
        if (_phase == Phase.Hold)
            return -_anchorIdx * _areaW;
        // Block 0 enters from the right edge, so dstX runs from areaW down to 0. Block k > 0 moves
        // from -(k-1)·areaW to -k·areaW; with areaW 64 and anchor 2, dstX goes from -64 to -128.
        return (_anchorIdx == 0 ? _areaW : -(_anchorIdx - 1) * _areaW) - _phaseFrame;
    }

    public PreviewSectionFrame RenderCurrentFrame()
    {
        if (_spec is null || _renderers is null || _canvasW <= 0 || _canvasH <= 0
            || _area.AW <= 0 || _area.AH <= 0)
        {
            return new PreviewSectionFrame([], 0, 0, 0, 0, RenderError.None, null);
        }

        int dstX = CurrentDstX();
        var (ax, ay, aw, ah) = _area;
        var outcome = BoardRenderer.RenderFrameAtDstXArea(
            _spec, _renderers, _canvasW, _canvasH, dstX, aw, ah);

        if (outcome.GlobalError != RenderError.None)
        {
            return new PreviewSectionFrame(
                [], 0, 0, ax, ay,
                outcome.GlobalError,
                MapWarn(outcome.GlobalError));
        }

        var secErr = RenderError.None;
        // Only the first section error enumerated is reported.
        foreach (var kv in outcome.SectionErrors) { secErr = kv.Value; break; }
        if (secErr != RenderError.None)
        {
            return new PreviewSectionFrame(
                [], 0, 0, ax, ay,
                secErr,
                MapWarn(secErr));
        }

        return new PreviewSectionFrame(outcome.Rgb332, outcome.Width, outcome.Height, ax, ay, RenderError.None, null);
    }

    /// <summary>진단 HUD 용 틱 카운터 스냅샷.</summary>
    public PreviewSectionDiagnostics GetDiagnostics()
        => new(_phase.ToString(), _phaseFrame, _anchorIdx, _blockCount, _scrollFrames, null, null, _holdFrames, _msPerPx);

    private static PreviewWarning? MapWarn(RenderError err) => err switch
    {
        RenderError.UnsupportedFontGroup => new PreviewWarning(PreviewWarningKind.UnsupportedFontGroup, "폰트 그룹 미로드"),
        RenderError.FontTooTall => new PreviewWarning(PreviewWarningKind.FontTooTall, "폰트가 영역보다 큼"),
        _ => null,
    };
}
