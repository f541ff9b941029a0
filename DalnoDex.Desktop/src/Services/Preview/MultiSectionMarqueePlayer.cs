/*
 * Keeps one preview player per section id and drives them together. Reset or TryUpsertSection
 * builds each player, Tick or TickInternal advances all of them, and RenderCombined paints their
 * current frames into one canvas-sized RGB332 buffer. When a background buffer is supplied, each
 * section gets a sentinel colour that RenderCombined skips, so the background and other sections
 * show through that section's empty pixels. The canvas size, renderers and background set by Reset
 * are shared by every later upsert, so Reset must come first. With SimultaneousCycle on, sections
 * that finish wait until every section has finished, and then all of them restart at once.
 */
using System.Collections.Immutable;
using NorbeVik.Core.Models;
using NorbeVik.Core.Rendering;
using DibdProtocol.Model;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// Composites N sections on one Canvas using a shared master tick (e.g. 17 ms).
/// Cat A and static pixel sections use <see cref="BlockMarqueePlayer"/>; others use
/// <see cref="EffectFrameMarqueePlayer"/> with effect-mask compositing.
/// Sections are drawn in descending section id (e.g. 7 before 0) so section 0 wins overlaps.
/// </summary>
public sealed class MultiSectionMarqueePlayer
{
    private readonly Dictionary<byte, IPreviewSectionPlayer> _players = new();
    /// <summary>
    /// Mirrors the keys of _players in paint order. RenderCombined looks up _players[id] for each
    /// entry, so this array is rebuilt after every change to _players.
    /// </summary>
    private byte[] _sortedSectionIds = [];
    /// <summary>
    /// Per-section RGB332 value that RenderCombined treats as transparent; it is read only when a
    /// background is set.
    /// </summary>
    private readonly Dictionary<byte, byte> _sectionSentinels = new();

    private int _canvasW;
    private int _canvasH;
    private FontGroupRenderers? _renderers;
    private byte[]? _background;

    public int SectionCount => _players.Count;

    /// <summary>
    /// When true, all sections wait at the end of their cycle and restart together.
    /// </summary>
    public bool SimultaneousCycle { get; private set; }

    /// <summary>
    /// Turning the mode off also restarts the cycle of every current player, while turning it on
    /// leaves their positions alone. Players added later pick up the mode in UpsertSectionCore.
    /// </summary>
    public void SetSimultaneousCycle(bool simultaneous)
    {
        SimultaneousCycle = simultaneous;
        foreach (var player in _players.Values)
        {
            player.WaitAtCycleEnd = simultaneous;
            if (!simultaneous)
                player.RestartCycle();
        }
    }

    public IPreviewSectionPlayer? GetPlayer(byte section) =>
        _players.TryGetValue(section, out var p) ? p : null;

    /// <summary>Diagnostic snapshot for a section (null if absent).</summary>
    public PreviewSectionDiagnostics? GetSectionState(byte section) =>
        _players.TryGetValue(section, out var p) ? p.GetDiagnostics() : null;

    /// <summary>
    /// Cat A means a single-line entrance at intensity 0, paired with a single-line intensity-0
    /// exit, a None exit, or a raw exit byte of 0.
    /// </summary>
    private static bool IsCatA(DisplayMessageSpec spec)
    {
        var (inType, inIntensity, _) = EffectDecoder.DecodeHexByte(spec.Header.EffectIn);
        var (outType, outIntensity, _) = EffectDecoder.DecodeHexByte(spec.Header.EffectOut);
        bool isSingleLineEntrance = inType == EffectType.SingleLine && inIntensity == 0;
        bool isSingleLineExitOrOff = (outType == EffectType.SingleLine && outIntensity == 0) || 
                                      outType == EffectType.None || 
                                      spec.Header.EffectOut == 0;
        return isSingleLineEntrance && isSingleLineExitOrOff;
    }

    private static bool IsStaticPixelPage(DisplayMessageSpec spec)
    {
        // A page is static pixel if both entrance and exit are NOT animated mask effects
        // (i.e. no animation or immediate appear/hide).
        return IsNoAnimationEffect(spec.Header.EffectIn) && IsNoAnimationEffect(spec.Header.EffectOut);
    }

    /// <summary>
    /// A raw byte of 0 counts as no animation without being decoded, and a byte that decodes to
    /// Unknown counts the same.
    /// </summary>
    private static bool IsNoAnimationEffect(byte effectByte)
    {
        if (effectByte == 0) return true;
        var (type, _, _) = EffectDecoder.DecodeHexByte(effectByte);
        return type == EffectType.None || type == EffectType.Unknown;
    }

    public void Reset(
        IReadOnlyDictionary<byte, DisplayMessageSpec> sections,
        FontGroupRenderers renderers,
        int canvasW,
        int canvasH,
        out int cappedHoldMs,
        byte[]? backgroundRgb332 = null)
    {
        _renderers = renderers;
        _canvasW = canvasW;
        _canvasH = canvasH;
        _players.Clear();
        _sectionSentinels.Clear();
        _sortedSectionIds = [];
        // The background is kept only when its length is exactly canvasW × canvasH; a 64×16 canvas
        // needs 1024 bytes, otherwise compositing runs opaque.
        _background = backgroundRgb332 != null && backgroundRgb332.Length == canvasW * canvasH ? backgroundRgb332 : null;
        cappedHoldMs = 0;

        // Renderers and size are already stored at this point, so a later TryUpsertSection can
        // still add sections to an empty board if the size is positive.
        if (sections == null || sections.Count == 0 || canvasW <= 0 || canvasH <= 0)
            return;

        foreach (var (id, spec) in sections)
        {
            UpsertSectionCore(id, spec, out var holdMs);
            // Reports the largest capped hold across sections. Holds of 3000 and 5000 ms give
            // 5000, and the result is 0 when nothing was loaded.
            cappedHoldMs = Math.Max(cappedHoldMs, holdMs);
        }

        RebuildSortedSectionIds();
    }

    /// <summary>
    /// Fails only when Reset has not supplied renderers or a positive canvas. An existing id gets a
    /// fresh player, so that section's playback starts over.
    /// </summary>
    public bool TryUpsertSection(byte id, DisplayMessageSpec spec)
    {
        if (_renderers is null || _canvasW <= 0 || _canvasH <= 0)
            return false;
        UpsertSectionCore(id, spec, out _);
        RebuildSortedSectionIds();
        return true;
    }

    public bool TryRemoveSection(byte id)
    {
        if (_renderers is null || _canvasW <= 0 || _canvasH <= 0)
            return false;
        // Returns true even when the id was not present; false only means the board was never set
        // up.
        if (_players.Remove(id))
        {
            _sectionSentinels.Remove(id);
            RebuildSortedSectionIds();
        }
        return true;
    }

    public void ResyncClocks()
    {
        foreach (var player in _players.Values)
        {
            // Only these two player types have a clock to reset; other IPreviewSectionPlayer
            // implementations are left unchanged.
            if (player is BlockMarqueePlayer b) b.ResetClock();
            else if (player is EffectFrameMarqueePlayer e) e.ResetClock();
        }
    }

    private void UpsertSectionCore(byte id, DisplayMessageSpec spec, out int cappedHoldMs)
    {
        DisplayMessageSpec effectiveSpec;
        byte sentinel;
        // Without a background the sentinel is stored but never read, because RenderCombined then
        // copies pixels opaquely.
        if (_background == null)
        {
            effectiveSpec = spec;
            sentinel = LedPalette.ToRgb332(spec.Run.DefaultBg);
        }
        else
        {
            (effectiveSpec, sentinel) = IsolateTransparentSentinel(spec);
        }

        // Effect-mask playback is used only when a page is neither Cat A nor static on both sides;
        // everything else goes to the block player.
        IPreviewSectionPlayer player = !IsCatA(effectiveSpec) && !IsStaticPixelPage(effectiveSpec)
            ? new EffectFrameMarqueePlayer()
            : new BlockMarqueePlayer();
            
        player.Reset(effectiveSpec, _renderers!, _canvasW, _canvasH, out cappedHoldMs);
        // New players take the current mode, so a section added during playback joins the shared
        // wait at cycle end.
        player.WaitAtCycleEnd = SimultaneousCycle;
        _players[id] = player;
        _sectionSentinels[id] = sentinel;
    }

    private void RebuildSortedSectionIds()
    {
        _sortedSectionIds = _players.Count == 0
            ? []
            : _players.Keys.OrderByDescending(k => k).ToArray();
    }



    /// <summary>
    /// Picks the RGB332 value to treat as transparent for this section. It gathers every colour the
    /// section can draw: the default foreground, each per-character colour, and palette indices 1,
    /// 2, 3 and 7 when a flash effect is present. If the default background differs from all of
    /// them, it is used as is. Otherwise the background moves to the first palette index from 0 to
    /// 15 whose RGB332 value is unused, so text sharing the background colour is not erased.
    /// Comparisons are on RGB332 values, not on palette indices.
    /// </summary>
    private static (DisplayMessageSpec spec, byte sentinel) IsolateTransparentSentinel(DisplayMessageSpec spec)
    {
        var colors = new HashSet<byte>();
        colors.Add(LedPalette.ToRgb332(spec.Run.DefaultFg));

        if (spec.Run.CharColors is { } charColors)
        {
            foreach (var c in charColors.Colors)
                colors.Add(LedPalette.ToRgb332(c));
        }

        if (HasFlashEffect(spec))
        {
            colors.Add(LedPalette.ToRgb332(1));
            colors.Add(LedPalette.ToRgb332(2));
            colors.Add(LedPalette.ToRgb332(3));
            colors.Add(LedPalette.ToRgb332(7));
        }

        var defaultBgRgb332 = LedPalette.ToRgb332(spec.Run.DefaultBg);

        if (!colors.Contains(defaultBgRgb332))
        {
            return (spec, defaultBgRgb332);
        }

        // Find unused sentinel color (palette index 0-15)
        for (int i = 0; i < 16; i++)
        {
            var candidateRgb332 = LedPalette.ToRgb332(i);
            if (!colors.Contains(candidateRgb332))
            {
                // Only DefaultBg changes, and the with-copies leave the caller's spec as it was.
                var newSpec = spec with
                {
                    Run = spec.Run with { DefaultBg = (byte)i }
                };
                return (newSpec, candidateRgb332);
            }
        }

        // Fallback if all 16 palette colors are used (rare edge case)
        return (spec, defaultBgRgb332);
    }

    /// <summary>
    /// A FullFlash or EdgeFlash on either the entrance or the exit is enough.
    /// </summary>
    private static bool HasFlashEffect(DisplayMessageSpec spec)
    {
        var (inType, _, _) = EffectDecoder.DecodeHexByte(spec.Header.EffectIn);
        var (outType, _, _) = EffectDecoder.DecodeHexByte(spec.Header.EffectOut);
        return inType == EffectType.FullFlash || inType == EffectType.EdgeFlash ||
               outType == EffectType.FullFlash || outType == EffectType.EdgeFlash;
    }

    public void Tick()
    {
        foreach (var player in _players.Values)
            player.Tick();

        // Runs after all players have ticked, so a section that finishes on this tick is already
        // counted.
        SyncCycleRestartIfReady();
    }

    /// <summary>
    /// Advance all sections by an explicit time delta (milliseconds).
    /// Use for testing or time-driven preview stepping.
    /// </summary>
    internal void TickInternal(int deltaMs)
    {
        foreach (var player in _players.Values)
        {
            // Players of other types take no delta, so they fall back to their own wall-clock
            // Tick.
            if (player is BlockMarqueePlayer b) b.TickInternal(deltaMs);
            else if (player is EffectFrameMarqueePlayer e) e.TickInternal(deltaMs);
            else player.Tick();
        }

        SyncCycleRestartIfReady();
    }

    internal void SyncCycleRestartIfReady()
    {
        // The restart happens only when every player reports CycleCompleted, so one section still
        // running keeps all the others waiting.
        if (!SimultaneousCycle || _players.Count == 0)
            return;

        foreach (var player in _players.Values)
        {
            if (!player.CycleCompleted)
                return;
        }

        foreach (var player in _players.Values)
            player.RestartCycle();
    }

    /// <summary>
    /// Compose all section frames onto a full-board RGB332 buffer in painter order.
    /// </summary>
    public RenderAllOutcome RenderCombined()
    {
        // Before a usable Reset this returns null instead of an outcome.
        if (_renderers is null || _canvasW <= 0 || _canvasH <= 0)
            return null!;

        var rgb = new byte[_canvasW * _canvasH];
        // True only when Reset kept a background of matching length; the copy below then places it
        // under every section.
        bool isTransparent = _background != null && _background.Length == rgb.Length;

        if (isTransparent)
        {
            Array.Copy(_background!, rgb, rgb.Length);
        }

        ImmutableDictionary<byte, RenderError>.Builder? errors = null;

        foreach (var id in _sortedSectionIds)
        {
            var frame = _players[id].RenderCurrentFrame();
            // A section that fails to render is recorded and skipped. The other sections still
            // draw, and the overall result stays RenderError.None.
            if (frame.Error != RenderError.None)
            {
                errors ??= ImmutableDictionary.CreateBuilder<byte, RenderError>();
                errors[id] = frame.Error;
                continue;
            }

            if (frame.LocalRgb332.Length == 0)
                continue;

            // Clips at the right and bottom edges. A frame 32 wide at DstX 48 on a 64-wide canvas
            // copies 16 columns.
            int copyW = Math.Min(frame.LocalWidth, _canvasW - frame.DstX);
            int copyH = Math.Min(frame.LocalHeight, _canvasH - frame.DstY);
            if (copyW <= 0 || copyH <= 0)
                continue;

            if (isTransparent)
            {
                // Pixels equal to the section's sentinel are skipped, leaving whatever the
                // background or an earlier-painted section put there.
                byte sentinel = _sectionSentinels.TryGetValue(id, out var s) ? s : (byte)0;
                for (int ly = 0; ly < copyH; ly++)
                {
                    // Source rows step by the frame's full LocalWidth, not by copyW, so the
                    // clipped columns are passed over.
                    int srcRow = ly * frame.LocalWidth;
                    int dstRow = (frame.DstY + ly) * _canvasW + frame.DstX;
                    for (int lx = 0; lx < copyW; lx++)
                    {
                        byte pixel = frame.LocalRgb332[srcRow + lx];
                        if (pixel != sentinel)
                        {
                            rgb[dstRow + lx] = pixel;
                        }
                    }
                }
            }
            else
            {
                // Without a background, each section overwrites its whole clipped rectangle,
                // including its own background pixels.
                for (int ly = 0; ly < copyH; ly++)
                {
                    int srcRow = ly * frame.LocalWidth;
                    int dstRow = (frame.DstY + ly) * _canvasW + frame.DstX;
                    Buffer.BlockCopy(frame.LocalRgb332, srcRow, rgb, dstRow, copyW);
                }
            }
        }

        var perSectionErrors = errors is null
            ? ImmutableDictionary<byte, RenderError>.Empty
            : errors.ToImmutable();

        return new RenderAllOutcome(rgb, _canvasW, _canvasH, RenderError.None,
            perSectionErrors);
    }
}
