/*
 * Splits a message's text into pages that fit its text area and plays them one after another as
 * blocks, each going through entrance, hold and exit stages. Reset must run first: it builds the
 * blocks, works out the frame counts and hold time, and clears all play state. Tick turns
 * wall-clock time into stage progress. RenderCurrentFrame draws the current block and stage with
 * BoardRenderer, and reuses one cached frame during hold. When WaitAtCycleEnd is set, play stops
 * after the last block until RestartCycle is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using NorbeVik.Core.Models;
using NorbeVik.Core.Rendering;
using DibdProtocol.Image;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>EffectFrame/Marquee/Euljji 통합 player.</summary>
public sealed class EffectFrameMarqueePlayer : IPreviewSectionPlayer
{
    /// <summary>
    /// Decoded hold times above this are cut down, so a decoded 30,000 ms becomes 10,000 ms.
    /// </summary>
    public const int HoldCapMs = 10_000;
    /// <summary>
    /// Used as the delta for the first tick, as the shortest hold, and as the divisor for the
    /// diagnostic HoldFrames.
    /// </summary>
    public const int FrameIntervalMs = 17;

    /// <summary>
    /// One entry per text page, each placed at the origin of the text area.
    /// </summary>
    private BlockSpec[] _blockSpecs = Array.Empty<BlockSpec>();
    private DisplayMessageSpec? _spec;
    private FontGroupRenderers? _renderers;
    /// <summary>마지막 블록 끝에서 멈추고 <see cref="RestartCycle"/>을 기다린다.</summary>
    public bool WaitAtCycleEnd { get; set; }

    public bool CycleCompleted => _waitingCycleSync || _spec is null || _blockSpecs.Length == 0;
    /// <summary>
    /// Position and size of the text area on the canvas; rendered frames are aw×ah and placed at
    /// ax,ay.
    /// </summary>
    private int _ax, _ay, _aw, _ah;
    private int _entranceFrames, _exitFrames;
    private int _holdTotalMs, _holdAccumMs;
    private int _phaseFrame;
    private int _anchor;
    private Stage _stage = Stage.Hold;
    /// <summary>
    /// When there are no exit frames, this makes the end of hold take one extra expiry before play
    /// moves on.
    /// </summary>
    private bool _holdFinalFrameRendered;
    private bool _waitingCycleSync;
    private int _lastTickMs;
    /// <summary>
    /// Set by Reset when no renderer exists for the font group; RenderCurrentFrame then reports it
    /// on every call.
    /// </summary>
    private RenderError _resetError;
    // Hold frame-identity cache.
    private PreviewSectionFrame? _holdCache;
    /// <summary>
    /// Starts at -1 so that no anchor matches before the first hold frame is rendered.
    /// </summary>
    private int _holdCacheAnchor = -1;

    public void Reset(DisplayMessageSpec spec, FontGroupRenderers renderers,
                      int canvasW, int canvasH, out int cappedHoldMs)
    {
        // Every field is cleared before the checks below, so an early return leaves an empty
        // player: Tick does nothing and RenderCurrentFrame returns an empty frame.
        _spec = spec;
        _renderers = renderers;
        _phaseFrame = 0;
        _anchor = 0;
        _holdAccumMs = 0;
        _lastTickMs = 0;
        _holdFinalFrameRendered = false;
        _blockSpecs = Array.Empty<BlockSpec>();
        _entranceFrames = 0;
        _exitFrames = 0;
        _holdTotalMs = 0;
        _holdCache = null;
        _holdCacheAnchor = -1;
        _ax = _ay = _aw = _ah = 0;
        cappedHoldMs = 0;
        _stage = Stage.Hold;
        _resetError = RenderError.None;
        _waitingCycleSync = false;
        if (spec is null || canvasW <= 0 || canvasH <= 0)
            return;

        var (ax, ay, aw, ah) = BoardRenderer.GetTextArea(spec, canvasW, canvasH);
        _ax = ax; _ay = ay; _aw = aw; _ah = ah;
        if (aw <= 0 || ah <= 0)
            return;

        // Unknown font groups fall back to Group0, so this is null only when the chosen slot's
        // renderer isn't loaded.
        var fr = SelectRenderer(spec.FontGroup, renderers);
        if (fr is null)
        {
            _resetError = RenderError.UnsupportedFontGroup;
            return;
        }

        // Text from CharColors comes first, because the color array lines up with that text.
        var fullText = spec.Run.CharColors?.Text ?? spec.Run.Text ?? string.Empty;
        int fontPx = FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
        // Line height is the font size in pixels, clamped to the area height.
        int lineH = ah >= fontPx ? fontPx : ah;
        IReadOnlyList<string> pages = TextPageSplitter.Split(fullText, fr, aw, ah, lineH);
        // An empty split still yields one empty block, so _blockSpecs is never empty after this
        // point.
        if (pages.Count == 0)
            pages = new[] { string.Empty };

        _blockSpecs = new BlockSpec[pages.Count];
        int offset = 0;
        var allColors = spec.Run.CharColors?.Colors;
        for (int i = 0; i < pages.Count; i++)
        {
            var pageText = pages[i];
            var pageCC = (NormalizedCharColors?)null;
            if (allColors is { Length: > 0 } && pageText.Length > 0)
            {
                var pageColors = new int[pageText.Length];
                for (int j = 0; j < pageText.Length; j++)
                    pageColors[j] = (offset + j) < allColors.Length
                        ? allColors[offset + j]
                        : allColors[^1];
                pageCC = new NormalizedCharColors(pageText, pageColors);
            }
            else if (pageText.Length == 0 && allColors is not null)
                pageCC = new NormalizedCharColors(string.Empty, Array.Empty<int>());

            // The page is moved to the area origin, and its end is the area size divided by four,
            // clamped to a byte: 200 px gives 50 and 1200 px gives 255.
            var localHeader = spec.Header with { XStart = 0x00, YStart = 0x00, XEnd = (byte)Math.Clamp(aw / 4, 0, 255), YEnd = (byte)Math.Clamp(ah / 4, 0, 255) };
            var localRun = spec.Run with { Text = pageText, CharColors = pageCC };
            var pageSpec = spec with { Header = localHeader, Run = localRun };

            // Each block renders as a dictionary with one section, keyed by the header's section
            // byte.
            var sections = ImmutableDictionary<byte, DisplayMessageSpec>.Empty.Add(localHeader.Section, pageSpec);
            _blockSpecs[i] = new BlockSpec(pageSpec, sections);
            offset += pageText.Length;
        }

        // Entrance and exit frame counts are worked out from the first block only and then used
        // for every block.
        _entranceFrames = BoardRenderer.CalculateEffectFramesAuto(
            _blockSpecs[0].LocalSpec, renderers, aw, ah);
        _exitFrames = BoardRenderer.CalculateExitFramesAuto(
            _blockSpecs[0].LocalSpec, renderers, aw, ah);

        int fullHoldMs = BcdDecoder.HoldTimeToMilliseconds(spec.Header.HoldTime);
        cappedHoldMs = Math.Min(fullHoldMs, HoldCapMs);
        // A hold time of zero still lasts 17 ms, so hold always takes at least one tick.
        _holdTotalMs = Math.Max(FrameIntervalMs, cappedHoldMs);

        // 진입 프레임이 없으면 Hold부터 시작한다.
        _stage = _entranceFrames > 0 ? Stage.Entrance : Stage.Hold;
    }

    public void Tick()
    {
        if (_spec is null || _blockSpecs.Length == 0) return;

        int now = Environment.TickCount;
        // A zero _lastTickMs marks the first tick, which uses the nominal interval. A negative
        // difference is treated as zero.
        int delta = _lastTickMs == 0 ? FrameIntervalMs : Math.Max(0, now - _lastTickMs);
        _lastTickMs = now;

        TickInternal(delta);
    }

    internal void TickInternal(int deltaMs)
    {
        if (_spec is null || _blockSpecs.Length == 0) return;
        if (_waitingCycleSync)
            return;

        switch (_stage)
        {
            case Stage.Entrance:
                // Frame 0 is shown before the first tick. With 3 entrance frames, the ticks go to
                // 1, 2 and 3, and the fourth tick reaches 4, which switches to Hold.
                _phaseFrame++;
                if (_phaseFrame > _entranceFrames)
                {
                    _phaseFrame = 0;
                    _holdAccumMs = 0;
                    _stage = Stage.Hold;
                }
                break;
            case Stage.Hold:
                // Hold adds up real milliseconds. A 1,000 ms hold at 17 ms per tick ends on the
                // 59th tick (1,003 ms).
                _holdAccumMs += deltaMs;
                if (_holdAccumMs >= _holdTotalMs)
                {
                    if (_exitFrames > 0)
                    {
                        _phaseFrame = 0;
                        _stage = Stage.Exit;
                    }
                    else if (!_holdFinalFrameRendered)
                    {
                        _phaseFrame = 0;
                        _holdFinalFrameRendered = true;
                        // Keeps the hold expired so that the next tick goes straight to waiting or
                        // advancing.
                        _holdAccumMs = _holdTotalMs;
                    }
                    else if (ShouldWaitAtCycleEnd())
                    {
                        // While waiting, TickInternal returns at once until RestartCycle clears
                        // the flag.
                        _waitingCycleSync = true;
                        _holdAccumMs = _holdTotalMs;
                    }
                    else
                    {
                        _phaseFrame = 0;
                        _holdFinalFrameRendered = false;
                        AdvanceAnchor();
                    }
                }
                break;
            case Stage.Exit:
                _phaseFrame++;
                if (_phaseFrame > _exitFrames)
                {
                    if (ShouldWaitAtCycleEnd())
                    {
                        _waitingCycleSync = true;
                        // Holds the phase on the last exit frame, so the renderer keeps showing
                        // the finished exit while it waits.
                        _phaseFrame = _exitFrames;
                    }
                    else
                    {
                        _phaseFrame = 0;
                        AdvanceAnchor();
                    }
                }
                break;
            default:
                AdvanceAnchor();
                break;
        }
    }

    private bool ShouldWaitAtCycleEnd()
        => WaitAtCycleEnd && _blockSpecs.Length != 0 && _anchor == _blockSpecs.Length - 1;

    /// <summary>
    /// Makes the next Tick use the nominal interval instead of the time that has passed since the
    /// last call.
    /// </summary>
    internal void ResetClock() => _lastTickMs = 0;

    public void RestartCycle()
    {
        // Does nothing unless play is paused at the end of the cycle. Otherwise it wraps to block
        // 0 through AdvanceAnchor.
        if (!_waitingCycleSync) return;
        _waitingCycleSync = false;
        _holdFinalFrameRendered = false;
        _lastTickMs = 0;
        AdvanceAnchor();
    }

    private void AdvanceAnchor()
    {
        // Wraps around the block count: with 3 blocks, anchor 2 goes to 0.
        _anchor = _blockSpecs.Length == 0 ? 0 : (_anchor + 1) % _blockSpecs.Length;
        _phaseFrame = 0;
        _holdAccumMs = 0;
        _holdFinalFrameRendered = false;
        _stage = _entranceFrames > 0 ? Stage.Entrance : Stage.Hold;
    }

    public PreviewSectionFrame RenderCurrentFrame()
    {
        if (_resetError != RenderError.None)
            return new PreviewSectionFrame(Array.Empty<byte>(), 0, 0, _ax, _ay, _resetError, MapWarn(_resetError));

        if (_spec is null || _renderers is null || _blockSpecs.Length == 0 || _aw <= 0 || _ah <= 0)
            return new PreviewSectionFrame(Array.Empty<byte>(), 0, 0, _ax, _ay, RenderError.None, null);

        // A hold frame is reused while the anchor is unchanged. A new anchor or a Reset forces a
        // new render.
        if (_stage == Stage.Hold && _holdCache is { } cached && _holdCacheAnchor == _anchor)
            return cached;

        ImmutableDictionary<byte, DisplayMessageSpec> sections = _blockSpecs[_anchor].SectionsForRender;
        RenderAllOutcome outcome;
        switch (_stage)
        {
            case Stage.Entrance:
                outcome = BoardRenderer.RenderFrame(sections, _renderers, _aw, _ah, _phaseFrame);
                break;
            case Stage.Hold:
                outcome = BoardRenderer.RenderAll(sections, _renderers, _aw, _ah);
                break;
            case Stage.Exit:
                outcome = BoardRenderer.RenderExitFrame(sections, _renderers, _aw, _ah, _phaseFrame);
                break;
            default:
                outcome = BoardRenderer.RenderAll(sections, _renderers, _aw, _ah);
                break;
        }

        if (outcome.GlobalError != RenderError.None)
            return new PreviewSectionFrame(Array.Empty<byte>(), 0, 0, _ax, _ay, outcome.GlobalError, MapWarn(outcome.GlobalError));
        var sectionError = RenderError.None;
        // Only the first reported section error is used. Each block has one section, so this is
        // that section's result.
        foreach (var kv in outcome.SectionErrors)
        {
            sectionError = kv.Value;
            break;
        }
        if (sectionError != RenderError.None)
            return new PreviewSectionFrame(Array.Empty<byte>(), 0, 0, _ax, _ay, sectionError, MapWarn(sectionError));

        var frame = new PreviewSectionFrame(outcome.Rgb332, _aw, _ah, _ax, _ay, RenderError.None, null);
        // Only hold frames are cached, because entrance and exit frames change as the phase
        // advances.
        if (_stage == Stage.Hold)
        {
            _holdCache = frame;
            _holdCacheAnchor = _anchor;
        }
        return frame;
    }

    public PreviewSectionDiagnostics GetDiagnostics() => new(
        Stage: _stage.ToString(),
        PhaseFrame: _phaseFrame,
        AnchorIdx: _anchor,
        BlockCount: _blockSpecs.Length,
        ScrollFrames: null,
        EntranceFrames: _entranceFrames,
        ExitFrames: _exitFrames,
        HoldFrames: _holdTotalMs / FrameIntervalMs,
        MsPerPx: 0); // 스크롤 없는 플레이어

    private static FntRenderer? SelectRenderer(FontGroup fg, FontGroupRenderers r) => fg switch
    {
        FontGroup.Group0 => r.Group0,
        FontGroup.Group1 => r.Group1,
        FontGroup.Group2 => r.Group2,
        FontGroup.Group3 => r.Group3,
        _ => r.Group0,
    };

    /// <summary>
    /// Only two errors produce a warning; any other error is reported with a null warning.
    /// </summary>
    private static PreviewWarning? MapWarn(RenderError err) => err switch
    {
        RenderError.UnsupportedFontGroup => new(PreviewWarningKind.UnsupportedFontGroup, "폰트 그룹 미로드"),
        RenderError.FontTooTall => new(PreviewWarningKind.FontTooTall, "폰트가 영역보다 큼"),
        _ => null,
    };

    /// <summary>
    /// Pairs the page spec with the one-section dictionary handed to BoardRenderer.
    /// </summary>
    internal readonly record struct BlockSpec(DisplayMessageSpec LocalSpec, ImmutableDictionary<byte, DisplayMessageSpec> SectionsForRender);

    public enum Stage { Entrance, Hold, Exit, NextBlock }
}
