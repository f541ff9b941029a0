using CommunityToolkit.Mvvm.ComponentModel;
using DalnoDex.Desktop.Services;
using System.Windows.Media;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// One row in the theme picker.
///
/// `Name` is the user-visible label. The two preview brushes
/// (`SurfaceBrush` and `AccentBrush`) are resolved once from their hex
/// strings when the row is built.
/// </summary>
public partial class ThemeSwatch : ObservableObject
{
    /// <summary>
    /// Only this member raises change notifications; the rest stay fixed after construction.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public ThemeId Id { get; }
    public string Name { get; }
    public Brush SurfaceBrush { get; }
    public Brush AccentBrush { get; }

    public ThemeSwatch(ThemeId id, string name, string surfaceHex, string accentHex)
    {
        Id = id;
        Name = name;
        var converter = new BrushConverter();
        // A malformed hex string makes ConvertFromString throw, so a bad palette entry fails
        // construction.
        SurfaceBrush = (Brush)converter.ConvertFromString(surfaceHex)!;
        AccentBrush  = (Brush)converter.ConvertFromString(accentHex)!;
    }
}
