/*
 * Composes one or more message sections into a single byte-per-pixel LED canvas, row-major with
 * stride equal to the canvas width, and produces static frames, entrance and exit animation
 * frames, and scroll frames at a given x offset. Each section is first drawn alone by RenderOne
 * onto a full-size canvas. The animated paths then copy only that section's rectangle onto a
 * shared canvas through an effect mask: reveal rectangles, stripes, scaling, a transform, or a
 * shift with optional inversion. Sections are drawn in ascending section number, so a higher
 * number overwrites overlapping cells. Horizontal-move effects instead scroll a prebuilt strip of
 * page-wide slots, and those strips are cached per spec instance.
 */
using System.Runtime.CompilerServices;
using NorbeVik.Core.Models;
using DibdProtocol.Image;
using DibdProtocol.Model;

namespace NorbeVik.Core.Rendering;

/// <summary>
/// 섹션 스펙을 RGB332 LED 캔버스 버퍼로 합성하는 순수 로직.
/// UI 의존 없음.
/// </summary>
public static class BoardRenderer
{
    /// <summary>Spec에 따라 BGR332 LED 한 section을 그린다.</summary>
    public static RenderOutcome Render(DisplayMessageSpec spec, FontGroupRenderers renderers, int canvasWidth, int canvasHeight)
    {
        // Only the renderers and the canvas size are checked here; a null spec is not caught
        // before RenderOne reads its font group.
        ArgumentNullException.ThrowIfNull(renderers);
        // A zero or negative dimension returns an empty pixel array tagged InvalidCanvasSize
        // instead of throwing, so callers must check Error before reading pixels.
        if (canvasWidth <= 0 || canvasHeight <= 0)
            return EmptyOutcome(canvasWidth, canvasHeight, RenderError.InvalidCanvasSize);

        // The result fills the whole canvas with the section's background and has text only inside
        // the section rectangle from GetTextArea.
        return RenderOne(spec, renderers, canvasWidth, canvasHeight);
    }

    /// <summary>Section 맵 전체를 합성해 하나의 정적 Frame으로 만든다. 셀 단위로 덮어쓰며, 범위가 겹치면 Section 번호가 큰 쪽이 우선한다.</summary>
    public static RenderAllOutcome RenderAll(System.Collections.Immutable.ImmutableDictionary<byte, DisplayMessageSpec> sections,
        FontGroupRenderers renderers, int canvasWidth, int canvasHeight)
    {
        // The canvas-size failure below carries the top-level InvalidCanvasSize error. A failure
        // inside one section never sets the top-level error; it only adds a per-section entry.
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(renderers);
        if (canvasWidth <= 0 || canvasHeight <= 0)
            return new RenderAllOutcome(Array.Empty<byte>(), canvasWidth, canvasHeight, RenderError.InvalidCanvasSize, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);

        // With a single section, RenderOne's full canvas is returned as is. Its background outside
        // the section is the section's own DefaultBg, not the palette-0 fill used by the
        // multi-section path.
        if (sections.Count == 1)
        {
            var only = sections.Single();
            var one = RenderOne(only.Value, renderers, canvasWidth, canvasHeight);
            // When the lone section fails, the frame is a zero-filled array with the error keyed
            // by that section number, while the overall Error stays None.
            if (one.Error != RenderError.None)
                return new RenderAllOutcome(new byte[canvasWidth * canvasHeight], canvasWidth, canvasHeight, RenderError.None, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty.Add(only.Key, one.Error));
            return new RenderAllOutcome(one.Rgb332, canvasWidth, canvasHeight, RenderError.None, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);
        }

        // Cells not covered by any section keep the palette index 0 color.
        var canvas = new byte[canvasWidth * canvasHeight];
        Array.Fill(canvas, LedPalette.ToRgb332(0));
        var errs = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<byte, RenderError>();

        // Ascending key order makes later, higher-numbered sections overwrite earlier ones where
        // their rectangles overlap. For example, sections 1 and 3 sharing columns 0..31 show
        // section 3 there.
        foreach (var key in sections.Keys.OrderBy(k => k))
        {
            var spec = sections[key];
            var outcome = RenderOne(spec, renderers, canvasWidth, canvasHeight);
            // A failing section is recorded and skipped, so the rest of the frame is still
            // composed.
            if (outcome.Error != RenderError.None)
            {
                errs[key] = outcome.Error;
                continue;
            }

            // Only the section's own rectangle is copied. The background RenderOne painted around
            // it is dropped, so it cannot erase sections drawn earlier.
            var (xStart, yStart, subW, subH) = GetTextArea(spec, canvasWidth, canvasHeight);
            if (subW <= 0 || subH <= 0)
                continue;

            for (int row = 0; row < subH; row++)
            {
                // RenderOne's output has the same full-canvas layout as the target, so the source
                // and destination offsets are identical.
                int srcOff = (yStart + row) * canvasWidth + xStart;
                int dstOff = (yStart + row) * canvasWidth + xStart;
                Buffer.BlockCopy(outcome.Rgb332, srcOff, canvas, dstOff, subW);
            }
        }
        return new RenderAllOutcome(canvas, canvasWidth, canvasHeight, RenderError.None, errs.ToImmutable());
    }

    /// <summary>Effect mask를 적용한 한 프레임을 그린다(frameIndex 0부터). 효과 길이를 넘으면 정적 프레임을 돌려준다.</summary>
    public static RenderAllOutcome RenderFrame(
        System.Collections.Immutable.ImmutableDictionary<byte, DisplayMessageSpec> sections,
        FontGroupRenderers renderers,
        int canvasWidth,
        int canvasHeight,
        int frameIndex)
    {
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(renderers);
        if (canvasWidth <= 0 || canvasHeight <= 0)
            return new RenderAllOutcome(Array.Empty<byte>(), canvasWidth, canvasHeight, RenderError.InvalidCanvasSize, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);

        // A negative frame index means no animation and yields the static composition.
        if (frameIndex < 0)
            return RenderAll(sections, renderers, canvasWidth, canvasHeight);

        // This pre-pass measures each section's entrance duration the same way as the drawing loop
        // below. If every section has already finished, RenderAll produces the output, so a
        // finished animation matches the static frame exactly.
        bool anyMotion = false;
        foreach (var kv in sections)
        {
            var fxPair = EffectDecoder.DecodeHexByte(kv.Value.Header.EffectIn);
            int effTextW = MeasureMoveTextWidth(kv.Value, renderers, fxPair, canvasWidth, canvasHeight,
                useEntranceDir: true);
            // Only vertical moves (directions 2 and 3) need a text height; other effects get 0.
            int effTextH = IsMoveVertical(fxPair.Type, fxPair.Direction)
                ? MeasureTextHeightForMove(kv.Value, renderers)
                : 0;
            int dur = EffectMask.CalculateDuration(fxPair.Type, fxPair.Direction, kv.Value.Header.Speed,
                canvasWidth, canvasHeight, effTextW, effTextH);
            if (frameIndex < dur) { anyMotion = true; break; }
        }
        if (!anyMotion)
            return RenderAll(sections, renderers, canvasWidth, canvasHeight);

        // All sections are composed onto one shared canvas filled with palette index 0, so a
        // section whose effect has not yet revealed a pixel leaves that background there.
        var canvas = new byte[canvasWidth * canvasHeight];
        Array.Fill(canvas, LedPalette.ToRgb332(0));
        var errs = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<byte, RenderError>();

        foreach (var key in sections.Keys.OrderBy(k => k))
        {
            var spec = sections[key];
            var fxDecoded = EffectDecoder.DecodeHexByte(spec.Header.EffectIn);

            // A leftward horizontal move (Move, direction 0) does not use a mask. It slides the
            // cached strip of page slots across the canvas.
            if (IsMoveLeftScrollBuffer(fxDecoded.Type, fxDecoded.Direction))
            {
                var r = SelectRenderer(spec.FontGroup, renderers);
                if (r is null)
                {
                    errs[key] = RenderError.UnsupportedFontGroup;
                    continue;
                }
                // The strip is placed at the section's top row. Horizontally it is clipped only to
                // the canvas, not to the section's columns.
                var (_, areaY, _, subH) = GetTextArea(spec, canvasWidth, canvasHeight);
                if (subH <= 0) continue;

                // The duration uses the strip width (page count × canvasWidth) so that the scroll
                // runs until the last page has travelled across.
                int textWMove = MeasureTextWidthForMove(spec, renderers, canvasWidth, canvasHeight);
                int dur = EffectMask.CalculateDuration(fxDecoded.Type, fxDecoded.Direction, spec.Header.Speed,
                    canvasWidth, canvasHeight, textWMove, 0);

                if (frameIndex < dur)
                {
                    var buf = MeasureMoveSpan(spec, r, subH, canvasWidth);
                    int p = PxPerFrame(spec.Header.Speed);
                    // The strip enters from the right edge. Frame 0 places it at canvasWidth,
                    // fully off-canvas, and each frame moves it left by PxPerFrame pixels. For
                    // example, with a 64-pixel canvas and speed 0 (8 px/frame), frame 3 puts its
                    // left edge at x = 40.
                    int dstX = canvasWidth - p * frameIndex;
                    BlitScrollBuffer(canvas, canvasWidth, canvasHeight, buf, dstX, areaY);
                }
                else
                {
                    // Once the scroll has finished, the section is drawn statically through the
                    // same mask path as other sections, with a Static mask.
                    var staticOut = RenderOne(spec, renderers, canvasWidth, canvasHeight);
                    if (staticOut.Error != RenderError.None)
                    {
                        errs[key] = staticOut.Error;
                        continue;
                    }
                    ApplyMaskToCanvas(canvas, canvasWidth, canvasHeight, staticOut.Rgb332, spec, EffectMaskResult.Static);
                }
                continue;
            }

            int effTextW = MeasureMoveTextWidth(spec, renderers, fxDecoded, canvasWidth, canvasHeight,
                useEntranceDir: true);
            int effTextH = IsMoveVertical(fxDecoded.Type, fxDecoded.Direction)
                ? MeasureTextHeightForMove(spec, renderers)
                : 0;
            int effDur = EffectMask.CalculateDuration(fxDecoded.Type, fxDecoded.Direction, spec.Header.Speed,
                canvasWidth, canvasHeight, effTextW, effTextH);

            // Past the section's own duration, a Static mask is used. This lets sections with
            // shorter effects settle while others are still moving.
            var mask = frameIndex < effDur
                ? EffectMask.Calculate(fxDecoded.Type, fxDecoded.Direction, spec.Header.Speed,
                    frameIndex, canvasWidth, canvasHeight, effTextW, effTextH)
                : EffectMaskResult.Static;

            // Flash colors are applied before rendering, so the section is drawn with the
            // substituted background and foreground. The mask is applied afterwards against the
            // original spec's rectangle; the rectangle is unchanged because only the run's colors
            // differ.
            var renderSpec = ApplyFlashColors(spec, mask);
            var outcome = RenderOne(renderSpec, renderers, canvasWidth, canvasHeight);
            if (outcome.Error != RenderError.None)
            {
                errs[key] = outcome.Error;
                continue;
            }
            ApplyMaskToCanvas(canvas, canvasWidth, canvasHeight, outcome.Rgb332, spec, mask);
        }
        return new RenderAllOutcome(canvas, canvasWidth, canvasHeight, RenderError.None, errs.ToImmutable());
    }

    /// <summary>Exit effect mask를 적용한 한 exit 프레임을 그린다(frameIndex 0부터). 효과 길이를 넘으면 정적 프레임을 돌려준다.</summary>
    public static RenderAllOutcome RenderExitFrame(
        System.Collections.Immutable.ImmutableDictionary<byte, DisplayMessageSpec> sections,
        FontGroupRenderers renderers,
        int canvasWidth,
        int canvasHeight,
        int frameIndex)
    {
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(renderers);
        if (canvasWidth <= 0 || canvasHeight <= 0)
            return new RenderAllOutcome(Array.Empty<byte>(), canvasWidth, canvasHeight, RenderError.InvalidCanvasSize, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);

        // Unlike RenderFrame, frame 0 is also treated as static: the exit starts from the fully
        // shown message.
        if (frameIndex <= 0)
            return RenderAll(sections, renderers, canvasWidth, canvasHeight);

        // The same pre-pass as RenderFrame, but based on EffectOut and the exit duration. When
        // every section's exit is over, the static frame is returned instead of an empty one.
        bool anyMotion = false;
        foreach (var kv in sections)
        {
            var fxPair = EffectDecoder.DecodeHexByte(kv.Value.Header.EffectOut);
            int effTextW = MeasureMoveTextWidth(kv.Value, renderers, fxPair, canvasWidth, canvasHeight,
                useEntranceDir: false);
            int effTextH = IsMoveVertical(fxPair.Type, fxPair.Direction)
                ? MeasureTextHeightForMove(kv.Value, renderers)
                : 0;
            int dur = EffectMask.CalculateExitDuration(fxPair.Type, fxPair.Direction, kv.Value.Header.Speed,
                canvasWidth, canvasHeight, effTextW, effTextH);
            if (frameIndex < dur) { anyMotion = true; break; }
        }
        if (!anyMotion)
            return RenderAll(sections, renderers, canvasWidth, canvasHeight);

        var canvas = new byte[canvasWidth * canvasHeight];
        Array.Fill(canvas, LedPalette.ToRgb332(0));
        var errs = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<byte, RenderError>();

        foreach (var key in sections.Keys.OrderBy(k => k))
        {
            var spec = sections[key];
            var fxDecoded = EffectDecoder.DecodeHexByte(spec.Header.EffectOut);

            // For a leftward exit scroll, the strip starts at the section's own left edge and
            // moves off to the left.
            if (IsMoveLeftScrollBuffer(fxDecoded.Type, fxDecoded.Direction))
            {
                var r = SelectRenderer(spec.FontGroup, renderers);
                if (r is null)
                {
                    errs[key] = RenderError.UnsupportedFontGroup;
                    continue;
                }
                var (areaX, areaY, _, subH) = GetTextArea(spec, canvasWidth, canvasHeight);
                if (subH <= 0) continue;

                int textWMove = MeasureTextWidthForMove(spec, renderers, canvasWidth, canvasHeight);
                int dur = EffectMask.CalculateExitDuration(fxDecoded.Type, fxDecoded.Direction, spec.Header.Speed,
                    canvasWidth, canvasHeight, textWMove, 0);

                // Once the exit scroll is over, nothing is drawn for this section, so its
                // rectangle keeps the palette index 0 fill. In the entrance path, by contrast, a
                // finished scroll is redrawn statically.
                if (frameIndex < dur)
                {
                    var buf = MeasureMoveSpan(spec, r, subH, canvasWidth);
                    int p = PxPerFrame(spec.Header.Speed);
                    // For example, with areaX 8 and speed 64 (6 px/frame), frame 5 places the
                    // strip's left edge at 8 - 30 = -22, and BlitScrollBuffer clips the hidden 22
                    // columns.
                    int dstX = areaX - p * frameIndex;
                    BlitScrollBuffer(canvas, canvasWidth, canvasHeight, buf, dstX, areaY);
                }
                continue;
            }

            int effTextW = MeasureMoveTextWidth(spec, renderers, fxDecoded, canvasWidth, canvasHeight,
                useEntranceDir: false);
            int effTextH = IsMoveVertical(fxDecoded.Type, fxDecoded.Direction)
                ? MeasureTextHeightForMove(spec, renderers)
                : 0;
            int effDur = EffectMask.CalculateExitDuration(fxDecoded.Type, fxDecoded.Direction, spec.Header.Speed,
                canvasWidth, canvasHeight, effTextW, effTextH);

            var mask = frameIndex < effDur
                ? EffectMask.CalculateExit(fxDecoded.Type, fxDecoded.Direction, spec.Header.Speed,
                    frameIndex, canvasWidth, canvasHeight, effTextW, effTextH)
                : EffectMaskResult.Static;

            // Exit masks go through the same flash-color substitution and compositing as entrance
            // masks.
            var renderSpec = ApplyFlashColors(spec, mask);
            var outcome = RenderOne(renderSpec, renderers, canvasWidth, canvasHeight);
            if (outcome.Error != RenderError.None)
            {
                errs[key] = outcome.Error;
                continue;
            }
            ApplyMaskToCanvas(canvas, canvasWidth, canvasHeight, outcome.Rgb332, spec, mask);
        }
        return new RenderAllOutcome(canvas, canvasWidth, canvasHeight, RenderError.None, errs.ToImmutable());
    }

    /// <summary>Spec의 entrance effect 지속 프레임 수를 반환한다.</summary>
    public static int CalculateEffectFrames(DisplayMessageSpec spec, int canvasWidth, int canvasHeight, int textWidth = 0, int textHeight = 0)
    {
        // This overload takes the text size from the caller; the defaults of 0 mean the effect
        // duration is computed without any text measurement.
        ArgumentNullException.ThrowIfNull(spec);
        var (type, dir, _) = EffectDecoder.DecodeHexByte(spec.Header.EffectIn);
        return EffectMask.CalculateDuration(type, dir, spec.Header.Speed, canvasWidth, canvasHeight, textWidth, textHeight);
    }

    /// <summary>Spec의 exit effect 지속 프레임 수를 반환한다.</summary>
    public static int CalculateExitFrames(DisplayMessageSpec spec, int canvasWidth, int canvasHeight, int textWidth = 0, int textHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var (type, dir, _) = EffectDecoder.DecodeHexByte(spec.Header.EffectOut);
        return EffectMask.CalculateExitDuration(type, dir, spec.Header.Speed, canvasWidth, canvasHeight, textWidth, textHeight);
    }


    /// <summary>move entrance effect의 지속 프레임 수를 반환한다.</summary>
    public static int CalculateMoveFrames(DisplayMessageSpec spec, int canvasWidth, int canvasHeight)
    {
        // Passes zero text width and height, so any text-length-dependent part of a move's
        // duration is not included. Use CalculateEffectFramesAuto when the real text size matters.
        return CalculateEffectFrames(spec, canvasWidth, canvasHeight, 0, 0);
    }

    /// <summary>실제 텍스트 크기를 측정하여 entrance 프레임 수를 계산한다.</summary>
    public static int CalculateEffectFramesAuto(DisplayMessageSpec spec, FontGroupRenderers renderers,
        int canvasWidth, int canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(renderers);
        var (type, dir, variant) = EffectDecoder.DecodeHexByte(spec.Header.EffectIn);
        // The measurement matches RenderFrame's pre-pass, so the frame count returned here agrees
        // with the frame at which RenderFrame falls back to the static frame.
        int tw = MeasureMoveTextWidth(spec, renderers, (type, dir, variant), canvasWidth, canvasHeight, true);
        int th = IsMoveVertical(type, dir) ? MeasureTextHeightForMove(spec, renderers) : 0;
        return EffectMask.CalculateDuration(type, dir, spec.Header.Speed, canvasWidth, canvasHeight, tw, th);
    }

    /// <summary>실제 텍스트 크기를 측정하여 exit 프레임 수를 계산한다.</summary>
    public static int CalculateExitFramesAuto(DisplayMessageSpec spec, FontGroupRenderers renderers,
        int canvasWidth, int canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(renderers);
        var (type, dir, variant) = EffectDecoder.DecodeHexByte(spec.Header.EffectOut);
        // The same measurement as RenderExitFrame, so the count agrees with the frame at which the
        // exit falls back to the static frame.
        int tw = MeasureMoveTextWidth(spec, renderers, (type, dir, variant), canvasWidth, canvasHeight, false);
        int th = IsMoveVertical(type, dir) ? MeasureTextHeightForMove(spec, renderers) : 0;
        return EffectMask.CalculateExitDuration(type, dir, spec.Header.Speed, canvasWidth, canvasHeight, tw, th);
    }

    /// <summary>섹션 표시 영역 (x, y, w, h)을 반환한다.</summary>
    public static (int X, int Y, int W, int H) GetTextArea(DisplayMessageSpec spec, int canvasWidth, int canvasHeight)
    {
        // 4x 피치 보정
        int x = Math.Clamp(spec.Header.XStart * 4, 0, canvasWidth);
        // Header coordinates are multiplied by 4 and clamped to the canvas. For example, on a
        // 64×32 canvas, XStart 2 and XEnd 10 give x = 8, right = 40 and w = 32. An end that is not
        // greater than its start means "to the canvas edge".
        int y = Math.Clamp(spec.Header.YStart * 4, 0, canvasHeight);
        int right = spec.Header.XEnd > spec.Header.XStart
            ? Math.Min(spec.Header.XEnd * 4, canvasWidth)
            : canvasWidth;
        int bottom = spec.Header.YEnd > spec.Header.YStart
            ? Math.Min(spec.Header.YEnd * 4, canvasHeight)
            : canvasHeight;

        // Width and height are floored at 0, and callers treat 0 as "nothing to draw". This
        // happens, for example, when a start coordinate clamps to the canvas edge.
        int w = Math.Max(0, right - x);
        int h = Math.Max(0, bottom - y);
        return (x, y, w, h);
    }

    /// <summary>섹션 표시 영역 기준 텍스트 블록 개수 반환</summary>
    public static int CountTextBlocks(DisplayMessageSpec spec, FontGroupRenderers renderers, int canvasWidth, int canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(renderers);

        var r = SelectRenderer(spec.FontGroup, renderers);
        // With no renderer for the font group, or an empty area below, one block is reported
        // rather than zero. The result is always at least 1.
        if (r is null) return 1;

        var text = spec.Run.CharColors?.Text ?? spec.Run.Text ?? string.Empty;

        var (x, y, areaW, areaH) = GetTextArea(spec, canvasWidth, canvasHeight);

        if (areaH <= 0 || areaW <= 0) return 1;

        // 섹션 폰트 자연 높이 계산
        int naturalH = FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
        // The font is drawn at its natural pixel height unless the section is shorter, in which
        // case it is shrunk to the section height. For example, a natural height of 16 in a
        // 12-pixel section gives 12.
        int targetHeight = areaH >= naturalH ? naturalH : areaH;

        var effect = EffectDecoder.DecodeHexByte(spec.Header.EffectIn);
        // Horizontal moves (directions 0 and 1) count whole-page splits. Every other effect counts
        // pixel-based splits, which also take the section's x position into account.
        if (effect.Type == EffectType.Move && (effect.Direction == 0 || effect.Direction == 1))
        {
            var pages = TextPageSplitter.Split(text, r, areaW, areaH, targetHeight);
            return Math.Max(1, pages.Count);
        }
        else
        {
            var split = TextPageSplitter.SplitByPixel(text, r, areaW, areaH, targetHeight, x);
            return Math.Max(1, split.PageCount);
        }
    }

    /// <summary>지정 위치의 텍스트 프레임을 렌더링한다.</summary>
    public static RenderAllOutcome RenderFrameAtDstX(
        DisplayMessageSpec spec,
        FontGroupRenderers renderers,
        int canvasWidth,
        int canvasHeight,
        int dstX)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(renderers);

        if (canvasWidth <= 0 || canvasHeight <= 0)
            return new RenderAllOutcome(Array.Empty<byte>(), canvasWidth, canvasHeight, RenderError.InvalidCanvasSize, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);

        var r = SelectRenderer(spec.FontGroup, renderers);
        if (r is null)
            return new RenderAllOutcome(new byte[canvasWidth * canvasHeight], canvasWidth, canvasHeight, RenderError.None, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty.Add(spec.Header.Section, RenderError.UnsupportedFontGroup));

        // The cache is keyed by the spec instance (reference identity) and is rebuilt only when
        // the canvas size or renderer instance differs. Changing the text of the same instance
        // would therefore reuse the old strip.
        if (!_bufferCache.TryGetValue(spec, out var cache) ||
            cache.CanvasW != canvasWidth ||
            cache.CanvasH != canvasHeight ||
            cache.Renderer != r)
        {
            var (x, y, areaW, areaH) = GetTextArea(spec, canvasWidth, canvasHeight);

            // An empty section yields a zero-filled canvas with no error and leaves the cache
            // unchanged.
            if (areaH <= 0 || areaW <= 0)
                return new RenderAllOutcome(new byte[canvasWidth * canvasHeight], canvasWidth, canvasHeight, RenderError.None, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);

            // The cached strip holds the whole message laid out in area-wide slots, so every
            // scroll position can be cut from it without rendering the text again.
            var buf = MeasureMoveSpanArea(spec, r, areaW, areaH, x);
            cache = new BufferCacheEntry
            {
                CanvasW = canvasWidth,
                CanvasH = canvasHeight,
                Buffer = buf,
                AreaX = x,
                AreaY = y,
                AreaW = areaW,
                AreaH = areaH,
                Renderer = r
            };
            // RenderFrameAtDstXArea reads and writes the same cache with identically built
            // entries, so either method can reuse the other's strip.
            _bufferCache.AddOrUpdate(spec, cache);
        }

        var canvas = new byte[canvasWidth * canvasHeight];
        // The whole canvas, not just the section, gets the section's background color.
        Array.Fill(canvas, LedPalette.ToRgb332(spec.Run.DefaultBg));

        // dstX is relative to the section's left edge, and the blit is clipped to the section
        // rectangle. For example, dstX = -64 in a 64-wide section shows the strip's second slot.
        BlitScrollBufferClipped(canvas, canvasWidth, canvasHeight, cache.Buffer, cache.AreaX + dstX, cache.AreaY, cache.AreaX, cache.AreaY, cache.AreaW, cache.AreaH);

        return new RenderAllOutcome(canvas, canvasWidth, canvasHeight, RenderError.None, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);
    }

    /// <summary>지정 위치의 텍스트 프레임을 섹션 영역 크기(AreaW × AreaH) 캔버스로 렌더링한다.</summary>
    public static RenderAllOutcome RenderFrameAtDstXArea(
        DisplayMessageSpec spec,
        FontGroupRenderers renderers,
        int canvasWidth,
        int canvasHeight,
        int dstX,
        int areaW,
        int areaH)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(renderers);

        // areaW and areaH serve only as validity checks and as the size of the early-return
        // buffers. A successful frame is sized from the cached section area instead.
        if (canvasWidth <= 0 || canvasHeight <= 0 || areaW <= 0 || areaH <= 0)
            return new RenderAllOutcome(Array.Empty<byte>(), areaW, areaH, RenderError.InvalidCanvasSize, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);

        var r = SelectRenderer(spec.FontGroup, renderers);
        if (r is null)
        {
            return new RenderAllOutcome(
                new byte[areaW * areaH],
                areaW, areaH,
                RenderError.None,
                System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty
                    .Add(spec.Header.Section, RenderError.UnsupportedFontGroup));
        }

        if (!_bufferCache.TryGetValue(spec, out var cache) ||
            cache.CanvasW != canvasWidth ||
            cache.CanvasH != canvasHeight ||
            cache.Renderer != r)
        {
            // The area is recomputed from the spec and canvas in the same way as
            // RenderFrameAtDstX. The caller's areaW/areaH do not affect the cached strip.
            var (x, y, cacheW, cacheH) = GetTextArea(spec, canvasWidth, canvasHeight);
            if (cacheH <= 0 || cacheW <= 0)
                return new RenderAllOutcome(new byte[areaW * areaH], areaW, areaH, RenderError.None,
                    System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);

            var buf = MeasureMoveSpanArea(spec, r, cacheW, cacheH, x);
            cache = new BufferCacheEntry
            {
                CanvasW = canvasWidth,
                CanvasH = canvasHeight,
                Buffer = buf,
                AreaX = x,
                AreaY = y,
                AreaW = cacheW,
                AreaH = cacheH,
                Renderer = r
            };
            _bufferCache.AddOrUpdate(spec, cache);
        }

        // The output buffer is exactly the section rectangle, with stride AreaW. The strip is
        // blitted at (dstX, 0) in section-local coordinates.
        var canvas = new byte[cache.AreaW * cache.AreaH];
        Array.Fill(canvas, LedPalette.ToRgb332(spec.Run.DefaultBg));

        BlitScrollBufferClipped(canvas, cache.AreaW, cache.AreaH,
            cache.Buffer, dstX, 0,
            0, 0, cache.AreaW, cache.AreaH);

        return new RenderAllOutcome(canvas, cache.AreaW, cache.AreaH, RenderError.None, System.Collections.Immutable.ImmutableDictionary<byte, RenderError>.Empty);
    }

    /// <summary>
    /// Builds the scroll strip for a section area of areaW × areaH. It chooses the layout from the
    /// entrance effect even when used for other purposes: horizontal moves get one rendered page
    /// per slot, and other effects get a pixel-banded strip.
    /// </summary>
    private static ScrollBuffer MeasureMoveSpanArea(DisplayMessageSpec spec, FntRenderer r, int areaW, int areaH, int areaX = 0)
    {
        var text = spec.Run.CharColors?.Text ?? spec.Run.Text ?? string.Empty;
        byte bg332 = LedPalette.ToRgb332(spec.Run.DefaultBg);
        byte fg332 = LedPalette.ToRgb332(spec.Run.DefaultFg);

        int naturalH = FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
        int targetHeight = areaH >= naturalH ? naturalH : areaH;

        // 수평 Move가 아니면 픽셀 기반 수평 분할 사용
        var effect = EffectDecoder.DecodeHexByte(spec.Header.EffectIn);
        // This is the inverse of the horizontal-move test: any non-Move effect, or a Move in
        // direction 2 or higher, takes the pixel-split path.
        if (effect.Type != EffectType.Move || (effect.Direction != 0 && effect.Direction != 1))
        {
            var split = TextPageSplitter.SplitByPixel(text, r, areaW, areaH, targetHeight, areaX);
            return BuildPixelStrip(text, r, areaW, areaH, areaX, split.ContentW, split.PageCount, split.RowsPerPage, split.LineH, fg332, bg332, targetHeight, spec.Run.CharColors);
        }
        else
        {
            var pages = TextPageSplitter.Split(text, r, areaW, areaH, targetHeight);
            int pageCount = Math.Max(1, pages.Count);
            // The strip is one area-wide slot per page. With zero pages it is still one slot wide
            // and filled with background only.
            int newW = Math.Max(1, pageCount * areaW);
            int newH = areaH;

            var strip = new byte[newW * newH];
            Array.Fill(strip, bg332);

            int globalCharIndex = 0;
            var cc = spec.Run.CharColors;
            int[]? charColorsArray = cc.HasValue ? cc.Value.Colors : null;

            for (int i = 0; i < pages.Count; i++)
            {
                var pageText = pages[i];
                byte[] pageRgb332;
                if (!string.IsNullOrEmpty(pageText) && charColorsArray is not null && charColorsArray.Length > 0)
                {
                    int pageLen = pageText.Length;
                    var pageColors = new byte[pageLen];
                    for (int j = 0; j < pageLen; j++)
                    {
                        // Per-character colors continue across pages: the j-th character of a page
                        // uses the color at (characters on earlier pages + j). When the color
                        // array is shorter than the text, its last entry is repeated.
                        int charInMessage = globalCharIndex + j;
                        int palIdx = charInMessage < charColorsArray.Length
                            ? charColorsArray[charInMessage]
                            : charColorsArray[^1];
                        pageColors[j] = LedPalette.ToRgb332(palIdx);
                    }
                    pageRgb332 = r.RenderText(pageText, areaW, areaH, pageColors, bg332, targetHeight);
                }
                else
                {
                    pageRgb332 = r.RenderText(pageText, areaW, areaH, fg332, bg332, targetHeight);
                }

                int dstXBase = i * areaW;
                for (int row = 0; row < areaH; row++)
                {
                    int srcOff = row * areaW;
                    int dstOff = row * newW + dstXBase;
                    // Each page render is copied row by row into its slot. This relies on
                    // RenderText returning an areaW × areaH buffer.
                    Buffer.BlockCopy(pageRgb332, srcOff, strip, dstOff, areaW);
                }

                globalCharIndex += pageText.Length;
            }

            return new ScrollBuffer(strip, newW, newH);
        }
    }

    /// <summary>수평 픽셀 단위 분할용 긴 스트립 버퍼 생성</summary>
    private static ScrollBuffer BuildPixelStrip(string text, FntRenderer r, int areaW, int areaH, int areaX,
        int contentW, int pageCount, int rowsPerPage, int lineH,
        byte fg332, byte bg332, int targetHeight,
        DibdProtocol.Protocol.NormalizedCharColors? charColors)
    {
        // The strip has one areaW-wide slot per page. A non-positive rowsPerPage is raised to 1,
        // and a non-positive line height falls back to the full area height.
        int newW = Math.Max(1, pageCount * areaW);
        int newH = areaH;

        if (rowsPerPage < 1) rowsPerPage = 1;
        if (lineH < 1) lineH = areaH;

        var strip = new byte[newW * newH];
        Array.Fill(strip, bg332);

        // Empty text or zero content width gives a strip that is background only, with its full
        // slot width.
        if (string.IsNullOrEmpty(text) || contentW <= 0) return new ScrollBuffer(strip, newW, newH);

        int actualContentW = Math.Max(1, contentW);
        int actualLineH = Math.Max(1, lineH);

        byte[] contentRgb332;
        if (charColors.HasValue && charColors.Value.Colors.Length > 0)
        {
            int[] colors = charColors.Value.Colors;
            var palIdxs = new byte[colors.Length];
            for (int i = 0; i < palIdxs.Length; i++) palIdxs[i] = LedPalette.ToRgb332(colors[i]);
            // The whole message is rendered once as a single long line of contentW × lineH pixels,
            // which is then cut into bands below.
            contentRgb332 = r.RenderText(charColors.Value.Text, actualContentW, actualLineH, palIdxs, bg332, targetHeight);
        }
        else
        {
            contentRgb332 = r.RenderText(text, actualContentW, actualLineH, fg332, bg332, targetHeight);
        }

        // 컨텐츠를 AreaW 폭 밴드로 잘라 페이지 슬롯(AreaW 폭)에 줄 단위로 조립
        int bands = (int)Math.Ceiling((double)actualContentW / areaW);
        int copyH = Math.Min(actualLineH, areaH);

        for (int band = 0; band < bands; band++)
        {
            int globalPageIdx = band / rowsPerPage;
            int localPageIdx = band % rowsPerPage;
            int dstXBase = globalPageIdx * areaW;
            int dstY = localPageIdx * lineH;
            
            // A row slot starting below the area is skipped. Rows that would run past the bottom
            // are cut by rowsToCopy.
            if (dstY >= areaH) continue;

            int srcX = band * areaW;
            int currentCopyW = Math.Min(areaW, actualContentW - srcX);
            if (currentCopyW <= 0) continue;

            int rowsToCopy = Math.Min(copyH, areaH - dstY);
            for (int row = 0; row < rowsToCopy; row++)
            {
                int srcOff = row * actualContentW + srcX;
                int dstOff = (dstY + row) * newW + dstXBase;
                Buffer.BlockCopy(contentRgb332, srcOff, strip, dstOff, currentCopyW);
            }
        }

        return new ScrollBuffer(strip, newW, newH);
    }


    /// <summary>
    /// Copies a strip placed at (dstX, dstY) and clips it to both the canvas and the rectangle
    /// starting at (clipLeft, clipTop) of size clipW × clipH. Source offsets advance by however far
    /// the placement starts before the clip edge.
    /// </summary>
    private static void BlitScrollBufferClipped(byte[] canvas, int canvasW, int canvasH, ScrollBuffer buf, int dstX, int dstY, int clipLeft, int clipTop, int clipW, int clipH)
    {
        int srcOffX = 0, srcOffY = 0;
        int blitDstX = dstX, blitDstY = dstY;
        int blitW = buf.Width, blitH = buf.Height;

        int maxX = Math.Min(canvasW, clipLeft + clipW);
        int maxY = Math.Min(canvasH, clipTop + clipH);

        // For example, with clipLeft 8 and dstX = -56, the first 64 strip columns are skipped and
        // drawing starts at x = 8.
        if (blitDstX < clipLeft)
        {
            srcOffX = clipLeft - blitDstX;
            blitW -= srcOffX;
            blitDstX = clipLeft;
        }
        if (blitDstY < clipTop)
        {
            srcOffY = clipTop - blitDstY;
            blitH -= srcOffY;
            blitDstY = clipTop;
        }

        if (blitDstX + blitW > maxX) blitW = maxX - blitDstX;
        if (blitDstY + blitH > maxY) blitH = maxY - blitDstY;

        if (blitW <= 0 || blitH <= 0) return;

        for (int row = 0; row < blitH; row++)
        {
            int srcOff = (srcOffY + row) * buf.Width + srcOffX;
            int dstOff = (blitDstY + row) * canvasW + blitDstX;
            Buffer.BlockCopy(buf.Pixels, srcOff, canvas, dstOff, blitW);
        }
    }

    /// <summary>
    /// Looks up the section rectangle from the spec so the mask is applied only within that
    /// section.
    /// </summary>
    private static void ApplyMaskToCanvas(
        byte[] canvas,
        int canvasW,
        int canvasH,
        byte[] sub,
        DisplayMessageSpec spec,
        EffectMaskResult mask)
    {
        var (x, y, w, h) = GetTextArea(spec, canvasW, canvasH);
        ComposeMaskedFrame(canvas, canvasW, canvasH, sub, x, y, w, h, mask);
    }

    /// <summary>마스크를 적용해 소스 버퍼를 캔버스에 합성한다.</summary>
    public static void ComposeMaskedFrame(
        byte[] canvas,
        int canvasW,
        int canvasH,
        byte[] src,
        int xStart,
        int yStart,
        EffectMaskResult mask)
    {
        // The public overload treats the section as extending from (xStart, yStart) to the
        // canvas's bottom-right corner.
        ComposeMaskedFrame(canvas, canvasW, canvasH, src, xStart, yStart, canvasW - xStart, canvasH - yStart, mask);
    }

    /// <summary>
    /// Applies exactly one mask mode, checked in this order: reveal rectangles, stripes, a scale
    /// below 1, a transform, and otherwise a shifted copy. Only the shifted-copy path applies
    /// FlashFg 255 inversion. src must have the full canvas layout, because every path indexes it
    /// with canvas offsets.
    /// </summary>
    private static void ComposeMaskedFrame(
        byte[] canvas,
        int canvasW,
        int canvasH,
        byte[] src,
        int xStart,
        int yStart,
        int subW,
        int subH,
        EffectMaskResult mask)
    {
        if (subW <= 0 || subH <= 0) return;

        var sectionRect = new Rect(xStart, yStart, subW, subH);

        // One or two reveal rectangles, each clipped to the section, copy src pixels in place.
        // Pixels outside them keep whatever the canvas already holds.
        if (mask.Reveal1 is not null)
        {
            var r1Clipped = IntersectRect(mask.Reveal1.Value, sectionRect);
            if (r1Clipped is not null)
            {
                BlitRect(canvas, canvasW, canvasH, src, r1Clipped.Value);
            }
            if (mask.Reveal2 is not null)
            {
                var r2Clipped = IntersectRect(mask.Reveal2.Value, sectionRect);
                if (r2Clipped is not null)
                {
                    BlitRect(canvas, canvasW, canvasH, src, r2Clipped.Value);
                }
            }
            return;
        }

        if (mask.Stripe is not null)
        {
            BlitStripeInSection(canvas, canvasW, canvasH, src, mask.Stripe.Value, sectionRect);
            return;
        }

        // A scale of exactly 1 or more skips scaling and goes on to the transform or shift path.
        if (mask.Scale < 1f)
        {
            ScaleNearestInSection(canvas, canvasW, canvasH, src, mask.Scale, mask.ScaleAnchor, sectionRect);
            return;
        }

        if (mask.Transform is { } transform)
        {
            TryApplyTransform(canvas, canvasW, canvasH, src, transform, sectionRect);
            return;
        }

        // The section is copied shifted by (Dx, Dy). The write is clipped only to the canvas, so a
        // shifted section can spill into neighboring sections' cells.
        BlitSigned(
            canvas, canvasW, canvasH, src,
            xStart, yStart, subW, subH,
            xStart + mask.Dx, yStart + mask.Dy);

        // FlashFg 255 means "invert": every byte in the section rectangle is XORed with 0xFF after
        // the copy, including cells the shift left uncovered. ApplyFlashColors skips this value so
        // it is not used as a color.
        if (mask.FlashFg == 255)
        {
            for (int row = 0; row < subH; row++)
            {
                int y = yStart + row;
                int rowBase = y * canvasW;
                for (int col = 0; col < subW; col++)
                {
                    int x = xStart + col;
                    canvas[rowBase + x] ^= 0xFF;
                }
            }
        }
    }

    /// <summary>
    /// Uses half-open bounds. Rectangles that only touch at an edge, or that do not overlap, give
    /// null.
    /// </summary>
    private static Rect? IntersectRect(Rect a, Rect b)
    {
        int x1 = Math.Max(a.X, b.X);
        int y1 = Math.Max(a.Y, b.Y);
        int x2 = Math.Min(a.X + a.W, b.X + b.W);
        int y2 = Math.Min(a.Y + a.H, b.Y + b.H);
        if (x2 <= x1 || y2 <= y1) return null;
        return new Rect(x1, y1, x2 - x1, y2 - y1);
    }

    /// <summary>
    /// Returns the same spec when there is no flash. Otherwise it returns a copy with a new run:
    /// the background becomes FlashBg if given, and the foreground becomes FlashFg only when it is
    /// not 255 and there are no per-character colors, which would override a single foreground.
    /// </summary>
    private static DisplayMessageSpec ApplyFlashColors(DisplayMessageSpec spec, EffectMaskResult mask)
    {
        if (mask.FlashBg is null && mask.FlashFg is null) return spec;
        var oldRun = spec.Run;
        byte bg = mask.FlashBg ?? oldRun.DefaultBg;
        byte fg = oldRun.DefaultFg;
        if (mask.FlashFg is byte flashFg && flashFg != 255 && oldRun.CharColors is null)
        {
            fg = flashFg;
        }
        return spec with { Run = oldRun with { DefaultBg = bg, DefaultFg = fg } };
    }

    /// <summary>
    /// src and canvas share the canvas layout, so the same offset is used in both. Rows whose span
    /// would run past either buffer are skipped.
    /// </summary>
    private static void BlitRect(byte[] canvas, int canvasW, int canvasH, byte[] src, Rect r)
    {
        int rowStart = Math.Max(0, r.Y);
        int rowEnd   = Math.Min(canvasH, r.Y + r.H);
        int colStart = Math.Max(0, r.X);
        int colEnd   = Math.Min(canvasW, r.X + r.W);
        int copyW    = colEnd - colStart;
        if (copyW <= 0) return;

        for (int row = rowStart; row < rowEnd; row++)
        {
            int off = row * canvasW + colStart;
            if (off < 0 || off + copyW > canvas.Length || off + copyW > src.Length)
                continue;
            Buffer.BlockCopy(src, off, canvas, off, copyW);
        }
    }

    private static void BlitStripeInSection(byte[] canvas, int canvasW, int canvasH, byte[] src, StripeMask s, Rect sectionRect)
    {
        // A zero or negative step or reveal width would stall the loop or reveal nothing, so the
        // stripe draws nothing.
        if (s.StepPx <= 0 || s.RevealPx <= 0) return;

        int secX0 = sectionRect.X;
        int secY0 = sectionRect.Y;
        int secX1 = sectionRect.X + sectionRect.W;
        int secY1 = sectionRect.Y + sectionRect.H;

        // On the Vertical axis, stripes are horizontal bands of rows. Every StepPx rows, RevealPx
        // rows are revealed across the section width. For example, with step 4, reveal 2 and
        // height 16, rows 0–1, 4–5, 8–9 and 12–13 are shown. With Reverse, the bands are counted
        // up from the bottom row instead: rows 14–15, 10–11 and so on.
        if (s.Axis == StripeAxis.Vertical)
        {
            int copyW = Math.Max(0, Math.Min(secX1, canvasW) - Math.Max(secX0, 0));
            if (copyW <= 0) return;
            int xBase = Math.Max(secX0, 0);

            for (int lineY = 0; lineY < canvasH; lineY += s.StepPx)
            {
                int rowStart, rowEnd;
                if (s.Reverse)
                {
                    int revEnd = canvasH - 1 - lineY;
                    rowStart = Math.Max(0, revEnd - s.RevealPx + 1);
                    rowEnd   = revEnd + 1;
                }
                else
                {
                    rowStart = lineY;
                    rowEnd   = Math.Min(lineY + s.RevealPx, canvasH);
                }

                for (int row = rowStart; row < rowEnd; row++)
                {
                    if (row < 0 || row >= canvasH) continue;
                    if (row < secY0 || row >= secY1) continue;
                    int off = row * canvasW + xBase;
                    Buffer.BlockCopy(src, off, canvas, off, copyW);
                }
            }
        }
        else
        {
            // Otherwise, stripes are column bands stepped across the canvas width. Each band is
            // clipped to the section columns before its rows are copied.
            for (int lineX = 0; lineX < canvasW; lineX += s.StepPx)
            {
                int colStart, colEnd;
                if (s.Reverse)
                {
                    int revEnd = canvasW - 1 - lineX;
                    colStart = Math.Max(Math.Max(0, revEnd - s.RevealPx + 1), secX0);
                    colEnd   = Math.Min(revEnd + 1, secX1);
                }
                else
                {
                    colStart = Math.Max(lineX, secX0);
                    colEnd   = Math.Min(lineX + s.RevealPx, secX1);
                }
                int copyW = colEnd - colStart;
                if (copyW <= 0) continue;

                for (int row = secY0; row < secY1; row++)
                {
                    if (row < 0 || row >= canvasH) continue;
                    int off = row * canvasW + colStart;
                    Buffer.BlockCopy(src, off, canvas, off, copyW);
                }
            }
        }
    }

    /// <summary>
    /// Scales the full-canvas source by nearest-neighbour sampling around the anchor. Writes are
    /// limited to the section, and cells outside the shrunken image are left as they were.
    /// </summary>
    private static void ScaleNearestInSection(byte[] canvas, int canvasW, int canvasH, byte[] src,
        float scale, (int Ax, int Ay) anchor, Rect sectionRect)
    {
        int dstW = Math.Max(1, (int)(canvasW * scale));
        int dstH = Math.Max(1, (int)(canvasH * scale));
        // The offset keeps the anchor fixed. For example, on a 64-wide canvas with scale 0.5 and
        // anchor x 32, dstX0 = 16, so the image covers x 16..47 and x 32 samples source x 32.
        int dstX0 = anchor.Ax - (int)(anchor.Ax * scale);
        int dstY0 = anchor.Ay - (int)(anchor.Ay * scale);

        int secX0 = sectionRect.X;
        int secY0 = sectionRect.Y;
        int secX1 = sectionRect.X + sectionRect.W;
        int secY1 = sectionRect.Y + sectionRect.H;

        for (int dy = 0; dy < dstH; dy++)
        {
            // Inverse mapping: each destination pixel reads source (dx / scale, dy / scale), so
            // with scale 0.5, destination column 5 reads source column 10.
            int sy = (int)(dy / scale);
            if (sy < 0 || sy >= canvasH) continue;
            int cy = dstY0 + dy;
            if (cy < 0 || cy >= canvasH) continue;
            if (cy < secY0 || cy >= secY1) continue;

            for (int dx = 0; dx < dstW; dx++)
            {
                int sx = (int)(dx / scale);
                if (sx < 0 || sx >= canvasW) continue;
                int cx = dstX0 + dx;
                if (cx < 0 || cx >= canvasW) continue;
                if (cx < secX0 || cx >= secX1) continue;
                canvas[cy * canvasW + cx] = src[sy * canvasW + sx];
            }
        }
    }

    private static void TryApplyTransform(byte[] canvas, int canvasW, int canvasH, byte[] sub, TransformMask transform, Rect sectionRect)
    {
        // Transform types other than these four draw nothing, so the section keeps the canvas's
        // existing content for this frame.
        switch (transform)
        {
            case BrightnessTransform b:
                ApplyBrightness(canvas, canvasW, canvasH, sub, b.Step11, sectionRect);
                break;
            case MirrorTransform m:
                ApplyMirror(canvas, canvasW, canvasH, sub, m.Axis, sectionRect);
                break;
            case RotateTransform r:
                ApplyRotation(canvas, canvasW, canvasH, sub, r, sectionRect);
                break;
            case Skew3DTransform skew:
                ApplySkew3D(canvas, canvasW, canvasH, sub, skew, sectionRect);
                break;
        }
    }

    private static void ApplyBrightness(byte[] canvas, int canvasW, int canvasH, byte[] sub, int step11, Rect sectionRect)
    {
        // The brightness step is clamped to 0..10, where 10 is full brightness and 0 is black.
        int clamped = Math.Clamp(step11, 0, 10);

        int colStart = Math.Max(0, sectionRect.X);
        int colEnd   = Math.Min(canvasW, sectionRect.X + sectionRect.W);
        int rowStart = Math.Max(0, sectionRect.Y);
        int rowEnd   = Math.Min(canvasH, sectionRect.Y + sectionRect.H);

        for (int y = rowStart; y < rowEnd; y++)
        {
            int rowBase = y * canvasW;
            for (int x = colStart; x < colEnd; x++)
            {
                byte px = sub[rowBase + x];
                // The pixel byte is unpacked as 3 bits from bit 0, 3 bits from bit 3 and 2 bits
                // from bit 6, then repacked by RgbConverter.PackRgb332.
                int rx = (px >> 0) & 0b111;
                int gx = (px >> 3) & 0b111;
                int bx = (px >> 6) & 0b11;

                // 3->8, 3->8, 2->8 팽창
                int r8 = (rx << 5) | (rx << 2) | (rx >> 1);
                int g8 = (gx << 5) | (gx << 2) | (gx >> 1);
                int b8 = (bx << 6) | (bx << 4) | (bx << 2) | bx;

                // 단계 배율로 스케일 (0..10)
                byte r = (byte)((r8 * clamped) / 10);
                byte g = (byte)((g8 * clamped) / 10);
                byte b = (byte)((b8 * clamped) / 10);
                canvas[rowBase + x] = RgbConverter.PackRgb332(r, g, b);
            }
        }
    }

    private static void ApplyMirror(byte[] canvas, int canvasW, int canvasH, byte[] sub, MirrorAxis axis, Rect sectionRect)
    {
        int colStart = Math.Max(0, sectionRect.X);
        int colEnd   = Math.Min(canvasW, sectionRect.X + sectionRect.W);
        int rowStart = Math.Max(0, sectionRect.Y);
        int rowEnd   = Math.Min(canvasH, sectionRect.Y + sectionRect.H);
        int secX0    = sectionRect.X;
        int secY0    = sectionRect.Y;
        int secW     = sectionRect.W;
        int secH     = sectionRect.H;

        for (int y = rowStart; y < rowEnd; y++)
        {
            for (int x = colStart; x < colEnd; x++)
            {
                int srcX, srcY;
                if (axis == MirrorAxis.Horizontal)
                {
                    // Horizontal mirroring reflects columns within the section, so the section's
                    // first column reads its last: x = secX0 reads secX0 + secW - 1. Vertical
                    // mirroring reflects rows the same way, and any other axis copies straight
                    // through.
                    srcX = secX0 + secW - 1 - (x - secX0);
                    srcY = y;
                }
                else if (axis == MirrorAxis.Vertical)
                {
                    srcX = x;
                    srcY = secY0 + secH - 1 - (y - secY0);
                }
                else
                {
                    srcX = x;
                    srcY = y;
                }
                if (srcX >= 0 && srcX < canvasW && srcY >= 0 && srcY < canvasH)
                    canvas[y * canvasW + x] = sub[srcY * canvasW + srcX];
            }
        }
    }

    private static void ApplyRotation(byte[] canvas, int canvasW, int canvasH, byte[] sub, RotateTransform r, Rect sectionRect)
    {
        int colStart = Math.Max(0, sectionRect.X);
        int rowStart = Math.Max(0, sectionRect.Y);
        int colEnd   = Math.Min(canvasW, sectionRect.X + sectionRect.W);
        int rowEnd   = Math.Min(canvasH, sectionRect.Y + sectionRect.H);

        // Without Split, the whole section rotates about its center by LeftAngleRad. With Split,
        // each half rotates about its own center by its own angle, and each half samples only from
        // itself.
        if (!r.Split)
        {
            float cx = sectionRect.X + sectionRect.W / 2f;
            float cy = sectionRect.Y + sectionRect.H / 2f;
            float cos = (float)Math.Cos(r.LeftAngleRad);
            float sin = (float)Math.Sin(r.LeftAngleRad);
            ApplyRotationRange(canvas, canvasW, canvasH, sub, colStart, rowStart, colEnd, rowEnd, cx, cy, cos, sin, sectionRect);
        }
        else
        {
            // Split halves
            int halfRightBegin = sectionRect.X + sectionRect.W / 2;
            int leftCols  = Math.Min(halfRightBegin, colEnd);
            int rightCols = Math.Max(halfRightBegin, colStart);

            // The integer half-width is halved again as a float. For example, with W = 64 the left
            // half is columns 0..31 centred at X + 16 and the right half starts at X + 32 centred
            // at X + 48. With W = 65, the right half is the wider one (33 columns).
            float cxL = sectionRect.X + sectionRect.W / 2 / 2f;
            float cyL = sectionRect.Y + sectionRect.H / 2f;
            float cosL = (float)Math.Cos(r.LeftAngleRad);
            float sinL = (float)Math.Sin(r.LeftAngleRad);
            var leftRect = new Rect(sectionRect.X, sectionRect.Y, sectionRect.W / 2, sectionRect.H);
            ApplyRotationRange(canvas, canvasW, canvasH, sub, colStart, rowStart, leftCols, rowEnd, cxL, cyL, cosL, sinL, leftRect);

            float cxR = halfRightBegin + (sectionRect.W - sectionRect.W / 2) / 2f;
            float cyR = sectionRect.Y + sectionRect.H / 2f;
            float cosR = (float)Math.Cos(r.RightAngleRad);
            float sinR = (float)Math.Sin(r.RightAngleRad);
            var rightRect = new Rect(halfRightBegin, sectionRect.Y, sectionRect.W - sectionRect.W / 2, sectionRect.H);
            ApplyRotationRange(canvas, canvasW, canvasH, sub, rightCols, rowStart, colEnd, rowEnd, cxR, cyR, cosR, sinR, rightRect);
        }
    }

    /// <summary>
    /// Inverse rotation: each destination pixel is rotated about (cx0, cy0) to find its source
    /// pixel. Destinations whose source falls outside srcRect keep their existing canvas value.
    /// </summary>
    private static void ApplyRotationRange(byte[] canvas, int canvasW, int canvasH, byte[] sub, int xStart, int yStart, int xEnd, int yEnd, float cx0, float cy0, float cos, float sin, Rect srcRect)
    {
        int srcColStart = Math.Max(0, srcRect.X);
        int srcRowStart = Math.Max(0, srcRect.Y);
        int srcColEnd   = Math.Min(canvasW, srcRect.X + srcRect.W);
        int srcRowEnd   = Math.Min(canvasH, srcRect.Y + srcRect.H);

        for (int dstY = yStart; dstY < yEnd; dstY++)
        {
            for (int dstX = xStart; dstX < xEnd; dstX++)
            {
                float xx0 = dstX - cx0;
                float yy0 = dstY - cy0;
                float xx = xx0 * cos - yy0 * sin + cx0;
                float yy = xx0 * sin + yy0 * cos + cy0;

                // Ceiling(v - 0.5) rounds to the nearest integer with halves going down. For
                // example, 2.5 becomes 2 and 2.6 becomes 3.
                int sx = (int)Math.Ceiling(xx - 0.5f);
                int sy = (int)Math.Ceiling(yy - 0.5f);
                if (sx >= srcColStart && sx < srcColEnd && sy >= srcRowStart && sy < srcRowEnd)
                    canvas[dstY * canvasW + dstX] = sub[sy * canvasW + sx];
            }
        }
    }

    /// <summary>
    /// Each section column reads a source column chosen by ColumnRemap. Rows are unchanged, and any
    /// source column outside the section is written as byte 0.
    /// </summary>
    private static void ApplySkew3D(byte[] canvas, int canvasW, int canvasH, byte[] sub, Skew3DTransform mask, Rect sectionRect)
    {
        int colStart = Math.Max(0, sectionRect.X);
        int rowStart = Math.Max(0, sectionRect.Y);
        int colEnd   = Math.Min(canvasW, sectionRect.X + sectionRect.W);
        int rowEnd   = Math.Min(canvasH, sectionRect.Y + sectionRect.H);
        int secX0    = sectionRect.X;
        int secW     = sectionRect.W;

        if (secW <= 0 || mask.ColumnRemap.Length == 0) return;
        int remapMax = mask.ColumnRemap.Length - 1;

        for (int y = rowStart; y < rowEnd; y++)
        {
            int rowOff = y * canvasW;
            for (int x = colStart; x < colEnd; x++)
            {
                // Columns beyond the remap table reuse its last entry.
                int localX = Math.Min(x - secX0, remapMax);
                if (localX < 0) localX = 0;
                // The remap value is a fraction of the section width, shifted by SweepOffset. For
                // example, with value 0.5, secW 64, secX0 0 and offset 0, the source is ceil(31.5)
                // = 32.
                int srcX = (int)Math.Ceiling(mask.ColumnRemap[localX] * (secW - 1)) + secX0 - mask.SweepOffset;
                // 섹션 [secX0, secX0 + secW) 범위 밖은 0 처리
                if (srcX < secX0 || srcX >= secX0 + secW)
                    canvas[rowOff + x] = 0;
                else
                    canvas[rowOff + x] = sub[rowOff + srcX];
            }
        }
    }

    /// <summary>
    /// Speed 0 moves 8 px per frame, 64 moves 6 and 255 moves 1, since 255 / 32 = 7. The slower the
    /// speed value's inverse, the fewer pixels per frame.
    /// </summary>
    private static int PxPerFrame(byte speed) => Math.Max(1, 8 - (speed / 32));

    /// <summary>페이지별 1화면(canvasW × subH)을 이어 붙인 strip을 만든다. canvasW 단위 슬롯으로 묶는다.</summary>
    private static ScrollBuffer MeasureMoveSpan(DisplayMessageSpec spec, FntRenderer r, int subH, int canvasW)
    {
        // Cached per spec instance, compared by reference. The entry is reused only while the
        // section height, canvas width and renderer instance all match.
        if (_moveSpanCache.TryGetValue(spec, out var cache) &&
            cache.SubH == subH &&
            cache.CanvasW == canvasW &&
            cache.Renderer == r)
        {
            return cache.Buffer;
        }

        var buf = MeasureMoveSpanCore(spec, r, subH, canvasW);
        _moveSpanCache.AddOrUpdate(spec, new MoveSpanCacheEntry
        {
            SubH = subH,
            CanvasW = canvasW,
            Buffer = buf,
            Renderer = r
        });
        return buf;
    }

    /// <summary>
    /// Builds the strip for a leftward scroll: one canvasW-wide slot per page, as tall as the
    /// section. For example, 3 pages on a 64-wide canvas give a 192 × subH strip. Zero pages give a
    /// single background slot.
    /// </summary>
    private static ScrollBuffer MeasureMoveSpanCore(DisplayMessageSpec spec, FntRenderer r, int subH, int canvasW)
    {
        var text = spec.Run.CharColors?.Text ?? spec.Run.Text ?? string.Empty;
        byte bg332 = LedPalette.ToRgb332(spec.Run.DefaultBg);
        byte fg332 = LedPalette.ToRgb332(spec.Run.DefaultFg);

        int naturalH = FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
        int targetHeight = subH >= naturalH ? naturalH : subH;

        var pages = TextPageSplitter.Split(text, r, canvasW, subH, targetHeight);
        int pageCount = Math.Max(1, pages.Count);
        int newW = Math.Max(1, pageCount * canvasW);
        int newH = subH;

        var strip = new byte[newW * newH];
        Array.Fill(strip, bg332);

        int globalCharIndex = 0;
        var cc = spec.Run.CharColors;
        int[]? charColorsArray = cc.HasValue ? cc.Value.Colors : null;

        for (int i = 0; i < pages.Count; i++)
        {
            var pageText = pages[i];
            byte[] pageRgb332;

            if (!string.IsNullOrEmpty(pageText) && charColorsArray is not null && charColorsArray.Length > 0)
            {
                int pageLen = pageText.Length;
                var pageColors = new byte[pageLen];
                for (int j = 0; j < pageLen; j++)
                {
                    // The color index keeps counting across pages. The j-th character of page i
                    // uses the color at (characters on earlier pages + j), and when colors run
                    // short the last one repeats.
                    int charInMessage = globalCharIndex + j;
                    int palIdx = charInMessage < charColorsArray.Length
                        ? charColorsArray[charInMessage]
                        : charColorsArray[^1];
                    pageColors[j] = LedPalette.ToRgb332(palIdx);
                }
                pageRgb332 = r.RenderText(pageText, canvasW, subH, pageColors, bg332, targetHeight);
            }
            else
            {
                pageRgb332 = r.RenderText(pageText, canvasW, subH, fg332, bg332, targetHeight);
            }

            // pageRgb332는 canvasW * subH 크기로 생성됨.
            // strip의 해당 페이지 오프셋 위치(i * canvasW)에 복사한다.
            int dstXBase = i * canvasW;
            for (int row = 0; row < subH; row++)
            {
                int srcOff = row * canvasW;
                int dstOff = row * newW + dstXBase;
                Buffer.BlockCopy(pageRgb332, srcOff, strip, dstOff, canvasW);
            }

            // 전역 문자 인덱스 업데이트
            globalCharIndex += pageText.Length;
        }

        return new ScrollBuffer(strip, newW, newH);
    }

    /// <summary>메모리 버퍼의 픽셀 데이터를 LED 캔버스에 음수 좌표 처리하며 합성한다.</summary>
    private static void BlitScrollBuffer(
        byte[] canvas,
        int canvasW,
        int canvasH,
        ScrollBuffer buf,
        int dstX,
        int dstY)
    {
        // Clipping negative placement shifts the source start. For example, a 192-wide strip at
        // dstX -70 on a 64-wide canvas copies strip columns 70..133 to canvas columns 0..63.
        int srcOffX = 0, srcOffY = 0;
        int blitDstX = dstX, blitDstY = dstY;
        int blitW = buf.Width, blitH = buf.Height;

        if (blitDstX < 0) { srcOffX = -blitDstX; blitW -= srcOffX; blitDstX = 0; }
        if (blitDstY < 0) { srcOffY = -blitDstY; blitH -= srcOffY; blitDstY = 0; }
        if (blitDstX + blitW > canvasW) blitW = canvasW - blitDstX;
        if (blitDstY + blitH > canvasH) blitH = canvasH - blitDstY;

        if (blitW <= 0 || blitH <= 0) return;

        for (int row = 0; row < blitH; row++)
        {
            int srcOff = (srcOffY + row) * buf.Width + srcOffX;
            int dstOff = (blitDstY + row) * canvasW + blitDstX;
            Buffer.BlockCopy(buf.Pixels, srcOff, canvas, dstOff, blitW);
        }
    }

    /// <summary>
    /// Pixels holds Width × Height bytes, row-major, with stride Width.
    /// </summary>
    private readonly record struct ScrollBuffer(byte[] Pixels, int Width, int Height);

    /// <summary>
    /// Only Group0..Group3 have renderers. Any other group, or an unset renderer, gives null, which
    /// callers report as UnsupportedFontGroup.
    /// </summary>
    private static FntRenderer? SelectRenderer(FontGroup fg, FontGroupRenderers r) => fg switch
    {
        FontGroup.Group0 => r.Group0,
        FontGroup.Group1 => r.Group1,
        FontGroup.Group2 => r.Group2,
        FontGroup.Group3 => r.Group3,
        _ => null,
    };

    /// <summary>
    /// Move directions 0 and 1 are the horizontal ones. CountTextBlocks and MeasureMoveSpanArea
    /// apply the same test inline.
    /// </summary>
    private static bool IsMoveHorizontal(EffectType type, int dir) =>
        type == EffectType.Move && (dir == 0 || dir == 1);

    /// <summary>
    /// Only a leftward move (direction 0) uses the cached scroll strip in RenderFrame and
    /// RenderExitFrame. Direction 1 goes through the mask path.
    /// </summary>
    private static bool IsMoveLeftScrollBuffer(EffectType type, int dir) =>
        type == EffectType.Move && dir == 0;

    /// <summary>
    /// Without a canvas width, this returns the glyph width of the text at the font's natural
    /// height. With one, it returns the strip width, page count × canvasW. For example, 3 pages on
    /// a 64-wide canvas give 192.
    /// </summary>
    private static int MeasureTextWidthForMove(DisplayMessageSpec spec, FontGroupRenderers renderers, int canvasW = 0, int canvasH = 0)
    {
        var r = SelectRenderer(spec.FontGroup, renderers);
        if (r is null) return 0;
        var text = spec.Run.CharColors?.Text ?? spec.Run.Text ?? string.Empty;

        if (canvasW <= 0)
        {
            int h = FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
            return r.MeasureText(text, h, 0).Width;
        }

        int areaH = GetTextArea(spec, canvasW, canvasH).H;
        // An empty area height falls back to canvasW as the height for page splitting.
        if (areaH <= 0) areaH = canvasW;

        int naturalH = FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
        int targetHeight = areaH >= naturalH ? naturalH : areaH;

        var pages = TextPageSplitter.Split(text, r, canvasW, areaH, targetHeight);
        return Math.Max(1, pages.Count) * canvasW;
    }

    private static int MeasureGlyphTextWidth(DisplayMessageSpec spec, FontGroupRenderers renderers)
    {
        var r = SelectRenderer(spec.FontGroup, renderers);
        if (r is null) return 0;
        var text = spec.Run.CharColors?.Text ?? spec.Run.Text ?? string.Empty;
        // Empty text or a missing renderer gives 0 width.
        if (text.Length == 0) return 0;
        int h = FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
        return r.MeasureText(text, h, 0).Width;
    }

    /// <summary>move horizontal 효과용 텍스트 폭.</summary>
    private static int MeasureMoveTextWidth(DisplayMessageSpec spec, FontGroupRenderers renderers, (EffectType Type, int Direction, int Variant) effect, int canvasW, int canvasH, bool useEntranceDir)
    {
        // Direction 0 is measured by the page-strip width, matching what the scroll path actually
        // moves. Direction 1 is measured by the glyph width. Every other effect gets 0.
        if (effect.Type != EffectType.Move) return 0;
        if (effect.Direction == 0)
            return MeasureTextWidthForMove(spec, renderers, canvasW, canvasH);
        if (effect.Direction == 1)
            return MeasureGlyphTextWidth(spec, renderers);
        return 0;
    }

    /// <summary>
    /// Reports the font's natural pixel height, not the possibly shrunk target height, and 0 when
    /// the font group has no renderer.
    /// </summary>
    private static int MeasureTextHeightForMove(DisplayMessageSpec spec, FontGroupRenderers renderers)
    {
        var r = SelectRenderer(spec.FontGroup, renderers);
        if (r is null) return 0;
        return FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
    }

    private static bool IsMoveVertical(EffectType type, int dir) =>
        type == EffectType.Move && (dir == 2 || dir == 3);

    /// <summary>
    /// Copies a srcW × srcH block read at (srcX, srcY) to (dstX, dstY). Both buffers use the canvas
    /// stride, negative destinations are clipped by skipping leading source pixels, and the right
    /// and bottom edges are clipped by the canvas. For example, with xStart 0 and Dx = -5, source
    /// columns 5.. land at 0...
    /// </summary>
    private static void BlitSigned(
        byte[] canvas, int canvasW, int canvasH,
        byte[] src, int srcX, int srcY, int srcW, int srcH,
        int dstX, int dstY)
    {
        int overlapX = dstX < 0 ? -dstX : 0;
        int overlapY = dstY < 0 ? -dstY : 0;
        int writeX = dstX + overlapX;
        int writeY = dstY + overlapY;
        int readX = srcX + overlapX;
        int readY = srcY + overlapY;
        int copyW = Math.Min(srcW - overlapX, canvasW - writeX);
        int copyH = Math.Min(srcH - overlapY, canvasH - writeY);
        if (copyW <= 0 || copyH <= 0) return;

        for (int row = 0; row < copyH; row++)
        {
            int rOff = (readY + row) * canvasW + readX;
            int wOff = (writeY + row) * canvasW + writeX;
            Buffer.BlockCopy(src, rOff, canvas, wOff, copyW);
        }
    }

    /// <summary>
    /// Renders one section onto a full-size canvas filled with its background and returns an error
    /// outcome instead of throwing. All of the animation paths compose from its output.
    /// </summary>
    private static RenderOutcome RenderOne(
        DisplayMessageSpec spec,
        FontGroupRenderers renderers,
        int canvasWidth,
        int canvasHeight)
    {
        // 1. 폰트 선택
        FntRenderer? r = spec.FontGroup switch
        {
            FontGroup.Group0 => renderers.Group0,
            FontGroup.Group1 => renderers.Group1,
            FontGroup.Group2 => renderers.Group2,
            FontGroup.Group3 => renderers.Group3,
            _ => null,
        };
        if (r is null)
            return EmptyOutcome(canvasWidth, canvasHeight, RenderError.UnsupportedFontGroup);

        // 2. 섹션 영역
        var (xStart, yStart, subW, subH) = GetTextArea(spec, canvasWidth, canvasHeight);

        // 3. 섹션 시작 좌표가 캔버스를 벗어나면 아무것도 그리지 않는다 (배경만 채움)
        byte bgIdx = LedPalette.ToRgb332(spec.Run.DefaultBg);
        var resultEmpty = new byte[canvasWidth * canvasHeight];
        Array.Fill(resultEmpty, bgIdx);
        // An empty section rectangle is not an error: the full canvas is returned as background
        // only.
        if (subW <= 0 || subH <= 0)
            return new RenderOutcome(resultEmpty, canvasWidth, canvasHeight, RenderError.None);

        // 4. 폰트 높이가 캔버스보다 크면 FontTooTall. 섹션보다 크면 섹션 높이로 축소한다.
        int naturalH = FontSizeCodeHelper.ToPixels(spec.Header.FontSize);
        // The canvas height, not the section height, decides FontTooTall. A font that fits the
        // canvas but not the section is shrunk instead. For example, a natural height of 16 on a
        // 32-high canvas in a 12-high section renders at 12.
        if (canvasHeight < naturalH)
            return EmptyOutcome(canvasWidth, canvasHeight, RenderError.FontTooTall);

        int targetHeight = subH >= naturalH ? naturalH : subH;
        byte[] renderedSub;

        // 5. 렌더
        var charColors = spec.Run.CharColors;
        // When per-character colors exist, their own text is rendered and Run.Text is ignored.
        if (charColors.HasValue)
        {
            var cc = charColors.Value;
            var palIdxs = new byte[cc.Colors.Length];
            for (int i = 0; i < palIdxs.Length; i++)
                palIdxs[i] = LedPalette.ToRgb332(cc.Colors[i]);
            renderedSub = r.RenderText(cc.Text, subW, subH, palIdxs, bgIdx, targetHeight);
        }
        else
        {
            byte fgIdx = LedPalette.ToRgb332(spec.Run.DefaultFg);
            renderedSub = r.RenderText(spec.Run.Text ?? string.Empty, subW, subH, fgIdx, bgIdx, targetHeight);
        }

        var result = new byte[canvasWidth * canvasHeight];
        Array.Fill(result, bgIdx);

        // 6. 섹션 영역에 서브버퍼를 행 단위로 복사.
        for (int row = 0; row < subH; row++)
        {
            // The rendered section is copied row by row with stride subW, which assumes RenderText
            // returned exactly subW × subH bytes.
            int srcOffset = row * subW;
            int dstOffset = (yStart + row) * canvasWidth + xStart;
            Buffer.BlockCopy(renderedSub, srcOffset, result, dstOffset, subW);
        }

        return new RenderOutcome(result, canvasWidth, canvasHeight, RenderError.None);
    }

    /// <summary>
    /// Failures carry an empty pixel array but keep the requested dimensions, so Width × Height
    /// does not match the pixel count in this case.
    /// </summary>
    private static RenderOutcome EmptyOutcome(int w, int h, RenderError err) =>
        new(Array.Empty<byte>(), w, h, err);

    /// <summary>
    /// Holds the strips used by RenderFrameAtDstX and RenderFrameAtDstXArea. The weak table lets an
    /// entry disappear once its spec is no longer referenced.
    /// </summary>
    private static readonly ConditionalWeakTable<DisplayMessageSpec, BufferCacheEntry> _bufferCache = new();

    /// <summary>
    /// Stores the strip together with the canvas size and renderer it was built for, which are
    /// checked before reuse, and the section rectangle it was laid out for, which is used when
    /// blitting.
    /// </summary>
    private sealed class BufferCacheEntry
    {
        public int CanvasW;
        public int CanvasH;
        public ScrollBuffer Buffer;
        public int AreaX;
        public int AreaY;
        public int AreaW;
        public int AreaH;
        public FntRenderer? Renderer;
    }

    /// <summary>
    /// Holds the leftward-scroll strips built by MeasureMoveSpan, kept separate from _bufferCache
    /// because those strips use canvas-wide slots instead of section-wide ones.
    /// </summary>
    private static readonly ConditionalWeakTable<DisplayMessageSpec, MoveSpanCacheEntry> _moveSpanCache = new();

    /// <summary>
    /// The section height, canvas width and renderer reference must all match for the stored strip
    /// to be reused.
    /// </summary>
    private sealed class MoveSpanCacheEntry
    {
        public int SubH;
        public int CanvasW;
        public ScrollBuffer Buffer;
        public FntRenderer? Renderer;
    }
}
