/*
 * Presents one schedule entry as an observable row for the desktop UI. Its effect, timing,
 * division and background settings are stored as generated observable properties. Read-only
 * display properties turn those integers into text, using EditorData's effect and direction
 * tables. The partial change hooks at the end raise PropertyChanged for each derived property when
 * an input changes, so bound views refresh. A new derived property needs its own hook here, or its
 * binding will not update when its inputs change.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using DalnoDex.Desktop.Models;
using DibdProtocol.Model;

namespace DalnoDex.Desktop.ViewModels;

public partial class ScheduleEntryItem : ObservableObject
{
    [ObservableProperty] private int _index;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private int _fileType;
    [ObservableProperty] private int _markerPageNumber;
    [ObservableProperty] private int _mainEnterEffect;
    [ObservableProperty] private int _mainEnterDirection;
    [ObservableProperty] private int _mainExitEffect = -1;
    [ObservableProperty] private int _mainExitDirection;
    /// <summary>
    /// Split effects default to -1, and the split enter display properties treat any negative value
    /// as not used rather than as a table index.
    /// </summary>
    [ObservableProperty] private int _splitEnterEffect = -1;
    [ObservableProperty] private int _splitEnterDirection;
    [ObservableProperty] private int _splitExitEffect = -1;
    [ObservableProperty] private int _splitExitDirection;
    [ObservableProperty] private int _speed = 6;
    [ObservableProperty] private int _holdTime = 2;
    [ObservableProperty] private int _splitSpeed = -1;
    [ObservableProperty] private int _splitHoldTime = -1;
    [ObservableProperty] private int _bFormKind;
    [ObservableProperty] private int _bFormSize = 3;
    [ObservableProperty] private int _bgImageNo;
    /// <summary>
    /// Starts with one default block. It is a plain auto-property, so assigning a new array raises
    /// no change notification.
    /// </summary>
    public EditorTextBlock[] Blocks { get; set; } = [new EditorTextBlock()];

    public bool HasDivision => BFormKind != 0;
    public static string[] EffectTypeNames => EditorData.EffectTypes;

    public string FileDisplayName
    {
        get
        {
            if (FileType == 1) return "정보문구";
            // Page markers show MarkerPageNumber when it is positive and otherwise fall back to
            // Index; for example, a marker of 0 at index 4 gives "페이지 4번". This is why both inputs
            // have hooks below.
            if (FileType == 2) return $"페이지 {(MarkerPageNumber > 0 ? MarkerPageNumber : Index)}번";
            // Other file types show only the last path segment, so "C:\a\b.png" displays as
            // "b.png"; an empty name shows as empty.
            return string.IsNullOrEmpty(FileName) ? "" : Path.GetFileName(FileName);
        }
    }

    /// <summary>
    /// An effect code outside the table shows a dash instead of throwing an index error.
    /// </summary>
    public string MainEnterEffectName =>
        MainEnterEffect >= 0 && MainEnterEffect < EditorData.EffectTypes.Length
            ? EditorData.EffectTypes[MainEnterEffect] : "—";

    public string MainEnterDirName
    {
        get
        {
            var dirs = EditorData.GetDirectionsForEffect(MainEnterEffect);
            // The direction list depends on the current effect, so the same direction index can
            // name a different direction, or fall back to a dash, when the effect has fewer
            // directions.
            return MainEnterDirection >= 0 && MainEnterDirection < dirs.Length
                ? dirs[MainEnterDirection] : "—";
        }
    }

    public string SplitEnterEffectName =>
        SplitEnterEffect < 0 ? "사용 안함"
        : SplitEnterEffect < EditorData.EffectTypes.Length ? EditorData.EffectTypes[SplitEnterEffect] : "—";

    public string SplitEnterDirName
    {
        get
        {
            if (SplitEnterEffect < 0) return "사용 안함";
            var dirs = EditorData.GetDirectionsForEffect(SplitEnterEffect);
            return SplitEnterDirection >= 0 && SplitEnterDirection < dirs.Length
                ? dirs[SplitEnterDirection] : "—";
        }
    }

    public string BgImageNoName => BgImageNo == 0 ? "-" : $"배경 {BgImageNo}";

    partial void OnIndexChanged(int value) => OnPropertyChanged(nameof(FileDisplayName));
    partial void OnFileNameChanged(string value) => OnPropertyChanged(nameof(FileDisplayName));
    partial void OnFileTypeChanged(int value) => OnPropertyChanged(nameof(FileDisplayName));
    partial void OnMarkerPageNumberChanged(int value) => OnPropertyChanged(nameof(FileDisplayName));
    partial void OnMainEnterEffectChanged(int value) => OnPropertyChanged(nameof(MainEnterEffectName));
    partial void OnMainEnterDirectionChanged(int value) => OnPropertyChanged(nameof(MainEnterDirName));
    /// <summary>
    /// Both names are refreshed because the not-used check and the direction list each depend on
    /// the split effect.
    /// </summary>
    partial void OnSplitEnterEffectChanged(int value)
    {
        OnPropertyChanged(nameof(SplitEnterEffectName));
        OnPropertyChanged(nameof(SplitEnterDirName));
    }
    partial void OnSplitEnterDirectionChanged(int value) => OnPropertyChanged(nameof(SplitEnterDirName));
    /// <summary>
    /// HasDivision is true for any nonzero BFormKind, so bindings to it follow this hook.
    /// </summary>
    partial void OnBFormKindChanged(int value) => OnPropertyChanged(nameof(HasDivision));
    partial void OnBgImageNoChanged(int value) => OnPropertyChanged(nameof(BgImageNoName));
}
