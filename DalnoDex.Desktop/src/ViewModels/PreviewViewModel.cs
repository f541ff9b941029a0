/*
 * Drives an animated LED dot-matrix preview from the simulator's state. RebuildAndRender turns
 * either the ASCII packet text or the hex-grid fields into per-section message specs and resets
 * the marquee player with them. The per-frame rendering event then ticks the player and copies
 * each new RGB332 frame into a scaled bitmap. Warnings shown to the view combine input warnings,
 * kept until the next rebuild, with render warnings recomputed every frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services.Preview;
using NorbeVik.Core;
using Rendering = NorbeVik.Core.Rendering;

namespace DalnoDex.Desktop.ViewModels;

public sealed partial class PreviewViewModel : ObservableObject, IDisposable
{
    private readonly SimulatorViewModel _simVm;
    private readonly FontGroupRenderersProvider _fontProvider;
    private readonly MultiSectionMarqueePlayer _player = new();
    private readonly Func<bool>? _simultaneousCycleProvider;

    private bool _disposed;
    private bool _animating;
    private TimeSpan? _lastRenderingTime;

    /// <summary>
    /// Recreated whenever the LED size or scale changes, and the cached frame is cleared at the
    /// same time so the next frame is always drawn.
    /// </summary>
    [ObservableProperty] private WriteableBitmap? _previewBitmap;
    [ObservableProperty] private int _scaleN = 2;
    [ObservableProperty] private int _ledWidth;
    [ObservableProperty] private int _ledHeight;
    [ObservableProperty] private PreviewSource _currentSource;
    [ObservableProperty] private ImmutableArray<PreviewWarning> _warnings =
        ImmutableArray<PreviewWarning>.Empty;

    /// <summary>
    /// The last frame copied into the bitmap, used to skip redraws when the player returns
    /// identical bytes. Only the array reference is kept.
    /// </summary>
    private byte[]? _lastRenderedRgb332;

    /// <summary>
    /// Warnings from input parsing and the player reset. They persist across frames until the next
    /// RebuildAndRender.
    /// </summary>
    private ImmutableArray<PreviewWarning> _baseWarnings = ImmutableArray<PreviewWarning>.Empty;

    /// <summary>
    /// Property names of the simulator that OnSimulatorChanged reacts to. A match only switches the
    /// source or resizes; content is rebuilt later through PushFromSimulator.
    /// </summary>
    private static readonly HashSet<string> LedDimensionProperties =
        new HashSet<string> { "DisplayRows", "DisplayColumns" };

    private static readonly HashSet<string> AsciiSourceProperties =
        new HashSet<string> { "AsciiProtocolText" };

    private static readonly HashSet<string> HexSourceProperties =
        new HashSet<string>
        {
            "MessageText","IsRealtimeMessage","IsPageMessage","Section0","Section1","Section2",
            "SelectedRepeat","DisplayMethodIndex","EncodingIndex",
            "HexTextColor","HexBgColor","SelectedFontSize",
            "SelectedEntranceEffect","SelectedEntranceDirection",
            "SelectedExitEffect","SelectedExitDirection",
            "SelectedSpeed","SelectedHoldTime",
            "SelectedStartX","SelectedStartY","SelectedEndX","SelectedEndY",
            "SelectedBackgroundImage","FontGroupIndex","PageNumber","PageNumberIndex"
        };

    internal int SectionCountForTest => _player.SectionCount;

    public IReadOnlyList<int> ScaleOptions { get; }
        = new[] { 2, 4, 8, 16 };

    public PreviewViewModel(
        SimulatorViewModel simVm,
        FontGroupRenderersProvider fontProvider,
        int ledWidth,
        int ledHeight,
        int initialScaleN = 2,
        PreviewSource initialSource = PreviewSource.HexGrid,
        Func<bool>? isDiabroTopBar = null)
    {
        _simVm = simVm ?? throw new ArgumentNullException(nameof(simVm));
        _fontProvider = fontProvider ?? throw new ArgumentNullException(nameof(fontProvider));
        _simultaneousCycleProvider = isDiabroTopBar;

        // Sizes are clamped to at least 1, and an unsupported scale falls back to 2. A scale other
        // than 2 already runs OnScaleNChanged here, before the bitmap below is created.
        LedWidth = Math.Max(1, ledWidth);
        LedHeight = Math.Max(1, ledHeight);
        ScaleN = initialScaleN is 2 or 4 or 8 or 16 ? initialScaleN : 2;
        CurrentSource = initialSource;

        _simVm.PropertyChanged += OnSimulatorChanged;

        // The order matters: the bitmap must exist before the first RebuildAndRender, because
        // RenderOneFrame returns early without it.
        PreviewBitmap = LedDotMatrixRenderer.Create(LedWidth, LedHeight, ScaleN);
        RebuildAndRender();

        CompositionTarget.Rendering += OnRendering;
        _animating = true;
    }

    private void OnSimulatorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null) return;
        if (LedDimensionProperties.Contains(e.PropertyName)) { UpdateLedDimensions(); return; }
        if (AsciiSourceProperties.Contains(e.PropertyName)) { CurrentSource = PreviewSource.AsciiPacket; return; }
        if (HexSourceProperties.Contains(e.PropertyName)) { CurrentSource = PreviewSource.HexGrid; }
    }

    /// <summary>
    /// Unlike property notifications, this call rebuilds the sections from the simulator. A given
    /// source overrides the one chosen by OnSimulatorChanged.
    /// </summary>
    public void PushFromSimulator(PreviewSource? forceSource = null)
    {
        if (forceSource.HasValue) CurrentSource = forceSource.Value;
        RebuildAndRender();
    }

    private void UpdateLedDimensions()
    {
        // The size is derived from display units of 16 pixels each. For example, 3 columns and 2
        // rows give a 48 by 32 canvas, and 0 rows clamps to a height of 1.
        LedWidth = Math.Max(1, _simVm.DisplayColumns * 16);
        LedHeight = Math.Max(1, _simVm.DisplayRows * 16);
        PreviewBitmap = LedDotMatrixRenderer.Create(LedWidth, LedHeight, ScaleN);
        _lastRenderedRgb332 = null;

        // The last applied sections are reused, so a resize restarts the animation without
        // reparsing the input. The reset's effective value is discarded, so no hold-time warning
        // is added here.
        var sections = _lastAppliedSections;
        var provider = _fontProvider.Current;
        if (sections is not null && provider is not null)
        {
            _player.SetSimultaneousCycle(_simultaneousCycleProvider?.Invoke() ?? false);
            _player.Reset(sections, provider, LedWidth, LedHeight, out _);
        }

        RenderOneFrame();
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (e is RenderingEventArgs re)
        {
            // A second event carrying the same RenderingTime is skipped, so the player advances at
            // most once per rendering time.
            if (_lastRenderingTime == re.RenderingTime) return;
            _lastRenderingTime = re.RenderingTime;
        }
        _player.Tick();
        RenderOneFrame();
    }

    internal void RenderOneFrame()
    {
        // Without a font provider or a bitmap, nothing is rendered and the warnings stay
        // unchanged.
        if (_fontProvider.Current is null || PreviewBitmap is null) return;
        var outcome = _player.RenderCombined();
        HandleOutcome(outcome);
    }

    private void HandleOutcome(Rendering.RenderAllOutcome? outcome)
    {
        if (outcome is null) return;

        // A global error replaces the frame warnings with a single InvalidCanvasSize warning and
        // leaves the bitmap showing the previous frame.
        if (outcome.GlobalError != Rendering.RenderError.None)
        {
            ApplyFrameWarnings(ImmutableArray.Create(
                new PreviewWarning(PreviewWarningKind.InvalidCanvasSize, outcome.GlobalError.ToString())));
            return;
        }

        var frameBuilder = ImmutableArray.CreateBuilder<PreviewWarning>();
        foreach (var kvp in outcome.SectionErrors)
        {
            // Any error other than FontTooTall is reported as UnsupportedFontGroup.
            var kind = kvp.Value switch
            {
                Rendering.RenderError.UnsupportedFontGroup => PreviewWarningKind.UnsupportedFontGroup,
                Rendering.RenderError.FontTooTall => PreviewWarningKind.FontTooTall,
                _ => PreviewWarningKind.UnsupportedFontGroup
            };
            frameBuilder.Add(new PreviewWarning(kind, $"Section {kvp.Key}: {kvp.Value}"));
        }

        ApplyFrameWarnings(frameBuilder.ToImmutable());

        if (PreviewBitmap is not null)
        {
            var prev = _lastRenderedRgb332;
            // The bitmap is redrawn only when there is no cached frame, the length differs or the
            // bytes differ.
            if (prev is null || prev.Length != outcome.Rgb332.Length ||
                !prev.AsSpan().SequenceEqual(outcome.Rgb332.AsSpan()))
            {
                LedDotMatrixRenderer.Update(PreviewBitmap, outcome.Rgb332,
                    LedWidth, LedHeight, ScaleN);
                _lastRenderedRgb332 = outcome.Rgb332;
            }
        }
    }

    private void ApplyFrameWarnings(ImmutableArray<PreviewWarning> frameWarnings)
    {
        // Assigning only on change avoids raising a property notification on every tick when the
        // warnings are the same.
        var combined = frameWarnings.IsEmpty ? _baseWarnings : _baseWarnings.AddRange(frameWarnings);
        if (!combined.SequenceEqual(Warnings))
            Warnings = combined;
    }

    private void RebuildAndRender()
    {
        IReadOnlyDictionary<byte, DibdProtocol.Model.DisplayMessageSpec> sections;
        ImmutableArray<PreviewWarning> newBaseWarnings;

        if (CurrentSource == PreviewSource.AsciiPacket)
        {
            // A null packet text is parsed as empty. The result holds at most one section, keyed
            // by the section byte in the spec's header, and is empty when parsing yields no spec.
            var input = PreviewInputAdapter.FromAsciiPacket(_simVm.AsciiProtocolText ?? string.Empty);
            newBaseWarnings = input.Warnings;
            sections = input.Spec is not null
                ? new Dictionary<byte, DibdProtocol.Model.DisplayMessageSpec>
                  { [input.Spec.Header.Section] = input.Spec }
                : new Dictionary<byte, DibdProtocol.Model.DisplayMessageSpec>();
        }
        else
        {
            var result = PreviewInputAdapter.FromHexGridAllSections(_simVm);
            newBaseWarnings = result.Warnings;
            sections = result.Sections;
        }

        _baseWarnings = newBaseWarnings;
        // Kept so UpdateLedDimensions can reset the player later without rebuilding.
        _lastAppliedSections = sections;

        var provider = _fontProvider.Current;
        if (provider is not null)
        {
            _player.SetSimultaneousCycle(_simultaneousCycleProvider?.Invoke() ?? false);
            _player.Reset(sections, provider, LedWidth, LedHeight, out int effective);
            // When the player reports an effective value of 10000, a HoldTimeCap warning is
            // appended to the base warnings.
            if (effective == 10000)
                _baseWarnings = _baseWarnings.Add(new PreviewWarning(
                    PreviewWarningKind.HoldTimeCap,
                    "정지시간이 10초로 제한됩니다 (미리보기)"));
        }

        // Assigned unconditionally, which clears any frame warnings left over from the previous
        // input.
        Warnings = _baseWarnings;

        RenderOneFrame();
    }

    private IReadOnlyDictionary<byte, DibdProtocol.Model.DisplayMessageSpec>? _lastAppliedSections;

    /// <summary>
    /// The generated property hook runs only when ScaleN actually changes value. It swaps in a new
    /// bitmap at the new scale and forces a full redraw.
    /// </summary>
    partial void OnScaleNChanged(int value)
    {
        PreviewBitmap = LedDotMatrixRenderer.Create(LedWidth, LedHeight, value);
        _lastRenderedRgb332 = null;
        RenderOneFrame();
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Both event subscriptions made in the constructor are removed,
        // which stops the per-frame ticking.
        if (_disposed) return;
        _disposed = true;
        _simVm.PropertyChanged -= OnSimulatorChanged;
        if (_animating)
        {
            CompositionTarget.Rendering -= OnRendering;
            _animating = false;
        }
    }
}
