/*
 * Plays a playlist of pre-rendered full-board pages as a looping preview. Reset keeps the pages
 * whose RGB332 canvas matches the board size and enters page 0. Tick advances by wall-clock time
 * through TickInternal, and RenderCurrentFrame masks the current page according to its stage. Each
 * page runs entrance, hold and exit in that order, then moves to the next page and wraps to page 0
 * after the last. Entrance and exit advance one effect frame per tick whatever the elapsed time,
 * while hold counts milliseconds.
 */
using NorbeVik.Core.Models;
using NorbeVik.Core.Rendering;
using DibdProtocol.Model;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// Time-driven preview of a <see cref="LiveOutputPlaylist"/> — same stage/timing
/// semantics as <see cref="BlockMarqueePlayer"/> so playlist pages preview like
/// transmitted messages (17 ms frame ticks, BCD hold time, entrance/exit effects,
/// loop back to page 0).
/// </summary>
public sealed class PlaylistFramePlayer
{
    /// <summary>Firmware effect-frame interval.</summary>
    public const int FrameIntervalMs = 17;

    public enum Stage { Entrance, Hold, Exit }

    private int _canvasW;
    private int _canvasH;
    private IReadOnlyList<LiveOutputPlaylistPage> _pages = [];
    private int _pageIndex;

    private Stage _stage = Stage.Hold;
    private int _phaseFrame;
    private int _entranceFrames;
    private int _exitFrames;
    private int _holdTotalMs;
    private int _holdAccumMs;
    /// <summary>
    /// EnterPage overwrites these with the decoded effects of each page before they are used.
    /// </summary>
    private EffectType _enter = EffectType.Unknown; private int _enterIntensity = -1;
    private EffectType _exit  = EffectType.Unknown; private int _exitIntensity = -1;
    private byte _speed;
    /// <summary>
    /// 0 means no tick has happened yet, so the first Tick uses one frame interval instead of a
    /// difference of Environment.TickCount values.
    /// </summary>
    private int _lastTickMs;
    /// <summary>
    /// Set on the tick when the hold runs out on a page with no exit, which gives the page one more
    /// tick before it advances.
    /// </summary>
    private bool _holdFinalFrameRendered;

    /// <summary>True when at least one page is loaded.</summary>
    public bool HasContent => _pages.Count > 0;

    public int CurrentPageIndex => _pageIndex;
    internal int PageCountForTest => _pages.Count;

    /// <summary>Current animation stage (entrance/hold/exit).</summary>
    public Stage CurrentStage => _stage;

    /// <summary>Canvas width used when the playlist was loaded.</summary>
    public int CanvasWidth => _canvasW;

    /// <summary>Canvas height used when the playlist was loaded.</summary>
    public int CanvasHeight => _canvasH;

    public void Reset(LiveOutputPlaylist playlist, int canvasW, int canvasH)
    {
        ArgumentNullException.ThrowIfNull(playlist);
        _canvasW = canvasW;
        _canvasH = canvasH;
        _lastTickMs = 0;
        // Pages whose buffer length does not equal canvasW × canvasH are dropped; on a 96×16 board
        // only 1536-byte pages remain. A non-positive size leaves no pages.
        _pages = canvasW > 0 && canvasH > 0
            ? playlist.Pages
                .Where(p => p.CanvasRgb332.Length == canvasW * canvasH)
                .ToArray()
            : [];

        if (_pages.Count == 0)
        {
            _pageIndex = 0;
            _stage = Stage.Hold;
            return;
        }

        EnterPage(0);
    }

    /// <summary>
    /// Afterwards Tick does nothing and RenderCurrentFrame returns null until the next Reset; stage
    /// and timing fields keep their values.
    /// </summary>
    public void Clear()
    {
        _pages = [];
        _pageIndex = 0;
    }

    private void EnterPage(int idx)
    {
        _pageIndex = idx;
        _phaseFrame = 0;
        _holdAccumMs = 0;
        _holdFinalFrameRendered = false;

        var page = _pages[idx];
        var (enterType, enterIntensity, _) = EffectDecoder.DecodeHexByte(page.EnterEffectHex);
        var (exitType, exitIntensity, _) = EffectDecoder.DecodeHexByte(page.ExitEffectHex);
        _enter = enterType;
        _enterIntensity = enterIntensity;
        _exit = exitType;
        _exitIntensity = exitIntensity;
        _speed = page.SpeedByte;

        // The whole canvas is passed both as the effect area and as the board size.
        _entranceFrames = EffectMask.CalculateDuration(
            _enter, _enterIntensity, _speed, _canvasW, _canvasH, _canvasW, _canvasH);
        // A raw exit byte of 0 means no exit stage, without consulting the decoder.
        _exitFrames = page.ExitEffectHex == 0
            ? 0
            : EffectMask.CalculateExitDuration(
                _exit, _exitIntensity, _speed, _canvasW, _canvasH, _canvasW, _canvasH);

        // BCD hold byte (e.g. 0x21 = 21 s).
        _holdTotalMs = Math.Max(
            FrameIntervalMs,
            BcdDecoder.HoldTimeToMilliseconds(page.HoldByte));

        // The hold set above is never shorter than one 17 ms frame, even for a hold byte that
        // decodes to 0. A page with no entrance frames starts directly in Hold.
        if (_entranceFrames > 0)
        {
            _stage = Stage.Entrance;
            return;
        }

        _stage = Stage.Hold;
    }

    public void Tick()
    {
        if (_pages.Count == 0)
            return;

        var now = Environment.TickCount;
        // A negative difference, such as when the tick counter wraps, counts as 0 ms.
        var delta = _lastTickMs == 0
            ? FrameIntervalMs
            : Math.Max(0, now - _lastTickMs);
        _lastTickMs = now;
        TickInternal(delta);
    }

    /// <summary>
    /// Advance playback by an explicit time delta (for tests).
    /// </summary>
    internal void TickInternal(int deltaMs)
    {
        if (_pages.Count == 0)
            return;

        switch (_stage)
        {
            case Stage.Entrance:
                // Entrance shows phases 0 through _entranceFrames. With 3 frames, the page is
                // drawn at phases 0, 1, 2 and 3, and the fourth tick switches to Hold.
                _phaseFrame++;
                if (_phaseFrame > _entranceFrames)
                {
                    _phaseFrame = 0;
                    _holdAccumMs = 0;
                    _stage = Stage.Hold;
                }
                break;

            case Stage.Hold:
                // Hold uses real elapsed time. A 17 ms hold with 17 ms ticks ends on the first
                // tick, and with no exit the page advances on the second tick.
                _holdAccumMs += deltaMs;
                if (_holdAccumMs >= _holdTotalMs)
                {
                    _phaseFrame = 0;
                    if (_exitFrames > 0)
                    {
                        _stage = Stage.Exit;
                        break;
                    }
                    if (!_holdFinalFrameRendered)
                    {
                        _holdFinalFrameRendered = true;
                        // Pinning the accumulated time at the total makes sure the next tick
                        // passes the check and advances.
                        _holdAccumMs = _holdTotalMs;
                        break;
                    }
                    AdvancePage();
                }
                break;

            case Stage.Exit:
                // Exit likewise shows phases 0 through _exitFrames before moving on.
                _phaseFrame++;
                if (_phaseFrame > _exitFrames)
                    AdvancePage();
                break;
        }
    }

    /// <summary>
    /// Wraps to page 0 after the last page; index 2 of 3 pages goes to (2 + 1) % 3 = 0.
    /// </summary>
    private void AdvancePage() => EnterPage((_pageIndex + 1) % _pages.Count);

    /// <summary>
    /// Masked RGB332 frame at the current animation phase (full-board dimensions).
    /// </summary>
    public byte[]? RenderCurrentFrame()
    {
        if (_pages.Count == 0 || _canvasW <= 0 || _canvasH <= 0)
            return null;

        var page = _pages[_pageIndex];
        // Hold draws the page unmasked, while entrance and exit masks use the current phase frame.
        var mask = _stage switch
        {
            Stage.Entrance => EffectMask.Calculate(
                _enter, _enterIntensity, _speed, _phaseFrame,
                _canvasW, _canvasH, _canvasW, _canvasH),
            Stage.Exit => EffectMask.CalculateExit(
                _exit, _exitIntensity, _speed, _phaseFrame,
                _canvasW, _canvasH, _canvasW, _canvasH),
            _ => EffectMaskResult.Static,
        };

        // Each call returns a new full-board buffer, with the page composed at origin 0, 0.
        var output = new byte[_canvasW * _canvasH];
        BoardRenderer.ComposeMaskedFrame(
            output, _canvasW, _canvasH,
            page.CanvasRgb332, 0, 0, mask);
        return output;
    }
}
