/*
 * Drives a live output window: frames published by the frame service are converted from one byte
 * per pixel (RGB332) to BGRA32 and written into a bitmap on the UI thread. The same bitmap and
 * byte buffer are reused across frames. Scale and topmost start from saved settings, and later
 * changes to them are written back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.Services.Preview;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalnoDex.Desktop.ViewModels;

public sealed partial class LiveOutputViewModel : ObservableObject
{
    private readonly LiveOutputFrameService _frameService;
    private readonly SettingService _settingService;
    private readonly LogService _log;
    /// <summary>
    /// Set last in the constructor, so assigning Scale and Topmost from saved settings there does
    /// not write them straight back.
    /// </summary>
    private readonly bool _loaded;

    [ObservableProperty]
    private WriteableBitmap? _outputBitmap;

    private byte[]? _bgraBuffer;

    public SimulatorViewModel SimulatorVm { get; }

    public SettingsViewModel SettingsVm { get; }

    [ObservableProperty]
    private int _scale = LiveOutputMetrics.DefaultScale;

    [ObservableProperty]
    private bool _topmost = true;

    [ObservableProperty]
    private bool _isWindowOpen;

    [ObservableProperty]
    private int _frameWidth;

    [ObservableProperty]
    private int _frameHeight;

    /// <summary>
    /// Inclusive range from MinScale to MaxScale; the plus one keeps MaxScale in the list.
    /// </summary>
    public IReadOnlyList<int> ScaleOptions { get; } = Enumerable.Range(LiveOutputMetrics.MinScale, LiveOutputMetrics.MaxScale - LiveOutputMetrics.MinScale + 1).ToArray();

    public LiveOutputViewModel(
        LiveOutputFrameService frameService,
        SettingService settingService,
        SimulatorViewModel simulatorVm,
        SettingsViewModel settingsVm,
        LogService log)
    {
        _frameService = frameService;
        _settingService = settingService;
        SimulatorVm = simulatorVm;
        SettingsVm = settingsVm;
        _log = log;

        var cfg = settingService.Current;
        Scale = LiveOutputMetrics.ClampScale(cfg.LiveOutputScale);
        Topmost = cfg.LiveOutputTopmost;
        // Initial size is display cells times 16 pixels, floored at 1. For example, 0 columns
        // gives width 1 until the first frame replaces it.
        FrameWidth = Math.Max(1, cfg.DisplayColumnSize * 16);
        FrameHeight = Math.Max(1, cfg.DisplayRowSize * 16);

        _frameService.FramePublished += OnFramePublished;
        _loaded = true;
    }

    private void OnFramePublished(LiveOutputFrame frame)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Frames may arrive off the UI thread. Invoke blocks the publisher until the bitmap is
        // updated. With no running application the frame is applied directly.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyFrame(frame));
            return;
        }

        ApplyFrame(frame);
    }

    private void ApplyFrame(LiveOutputFrame frame)
    {
        // The bitmap is recreated only when the frame dimensions change, which also updates the
        // reported frame size.
        if (OutputBitmap is null ||
            OutputBitmap.PixelWidth != frame.Width ||
            OutputBitmap.PixelHeight != frame.Height)
        {
            OutputBitmap = new WriteableBitmap(
                frame.Width,
                frame.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null);
            FrameWidth = frame.Width;
            FrameHeight = frame.Height;
        }

        var pixelCount = frame.Width * frame.Height;
        // Four bytes per pixel, so a 128×64 frame needs 32768 bytes. The buffer only grows; a
        // later smaller frame reuses it, and only that frame's rectangle is written.
        var needed = pixelCount * 4;
        if (_bgraBuffer is null || _bgraBuffer.Length < needed)
            _bgraBuffer = new byte[needed];

        LiveOutputMetrics.Rgb332ToBgra32(frame.Rgb332, pixelCount, _bgraBuffer);

        OutputBitmap.WritePixels(
            new Int32Rect(0, 0, frame.Width, frame.Height),
            _bgraBuffer,
            frame.Width * 4,
            0);
    }

    public void TickAnimation() => _frameService.TickAnimationFrame();

    public void ReportWindowMetrics(int physicalWidth, int physicalHeight, double dpiScale)
    {
        var (dipW, dipH) = LiveOutputMetrics.ToDip(physicalWidth, physicalHeight, dpiScale);
        _log.Debug($"표출창 물리 {physicalWidth}×{physicalHeight} @ DPI {dpiScale:0.##}, 논리 {dipW:0.#}×{dipH:0.#}");
    }

    partial void OnScaleChanged(int value)
    {
        // An out-of-range value is replaced with the clamped one. That assignment runs this
        // handler again with a valid value and persists then, so settings never see the unclamped
        // value.
        var clamped = LiveOutputMetrics.ClampScale(value);
        if (clamped != value)
        {
            Scale = clamped;
            return;
        }

        Persist();
    }

    partial void OnTopmostChanged(bool value) => Persist();

    private void Persist()
    {
        if (!_loaded)
            return;

        // Both values are saved together in a copied settings record.
        _settingService.Update(s => s with
        {
            LiveOutputScale = Scale,
            LiveOutputTopmost = Topmost
        });
    }
}
