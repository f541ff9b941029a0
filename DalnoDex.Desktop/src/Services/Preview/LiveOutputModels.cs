/*
 * Immutable records for live output: stored images and frames as pixel byte buffers with
 * dimensions, playlists of pages with effect, speed and hold bytes, and schedule snapshots listing
 * entries.
 */
using System.Collections.Generic;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// Record equality compares the byte array by reference, so two images with identical pixel
/// contents in separate arrays are unequal.
/// </summary>
public sealed record LiveOutputStoredImage(byte[] Rgb332, int Width, int Height, string SourceName);

public sealed record LiveOutputPlaylist(IReadOnlyList<LiveOutputPlaylistPage> Pages, string SourceLabel);

public sealed record LiveOutputPlaylistPage(
    byte[] CanvasRgb332,
    byte EnterEffectHex,
    byte ExitEffectHex,
    byte SpeedByte,
    byte HoldByte,
    string Label);

public sealed record LiveOutputScheduleSnapshot(bool IsPla, IReadOnlyList<LiveOutputScheduleEntry> Entries);

public sealed record LiveOutputScheduleEntry(
    int ImageNumber,
    int FileType,
    bool IsAni,
    byte[] RawData,
    byte EnterEffectHex,
    byte ExitEffectHex,
    byte SpeedByte,
    byte HoldByte,
    int MarkerPageNumber,
    string SourceName);

public sealed record LiveOutputFrame(byte[] Rgb332, int Width, int Height);
