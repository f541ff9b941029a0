/*
 * Maps each ThemeId to a colour dictionary path and a stored string, and swaps that dictionary
 * into the application resources. Serialize and Parse are inverses for the six named themes. Parse
 * turns null or any unknown text into Light, so Parse("Dark.GitHub") gives DarkGitHub and
 * Parse("dark.github") gives Light. Apply replaces the first merged dictionary whose source
 * contains "Colors/Colors." at the same index, or inserts the new one at index 0 if there is none.
 * It then records Current and switches window title bars to dark for any theme other than Light.
 */
using System;
using System.Linq;
using System.Windows;

namespace DalnoDex.Desktop.Services;

public static class ThemeManager
{
    public static ThemeId Current { get; private set; }
    public static string GetResourcePath(ThemeId id) => id switch
    {
        ThemeId.Light => "Themes/Colors/Colors.Light.xaml",
        ThemeId.DarkPureBlack => "Themes/Colors/Colors.Dark.PureBlack.xaml",
        ThemeId.DarkGitHub => "Themes/Colors/Colors.Dark.GitHub.xaml",
        ThemeId.DarkObsidian => "Themes/Colors/Colors.Dark.Obsidian.xaml",
        ThemeId.DarkCursor => "Themes/Colors/Colors.Dark.Cursor.xaml",
        ThemeId.DarkSlate => "Themes/Colors/Colors.Dark.Slate.xaml",
        _ => "Themes/Colors/Colors.Light.xaml",
    };
    public static string Serialize(ThemeId id) => id switch
    {
        ThemeId.Light => "Light",
        ThemeId.DarkPureBlack => "Dark.PureBlack",
        ThemeId.DarkGitHub => "Dark.GitHub",
        ThemeId.DarkObsidian => "Dark.Obsidian",
        ThemeId.DarkCursor => "Dark.Cursor",
        ThemeId.DarkSlate => "Dark.Slate",
        _ => "Light",
    };
    public static ThemeId Parse(string? value) => value switch
    {
        "Light" => ThemeId.Light,
        "Dark.PureBlack" => ThemeId.DarkPureBlack,
        "Dark.GitHub" => ThemeId.DarkGitHub,
        "Dark.Obsidian" => ThemeId.DarkObsidian,
        "Dark.Cursor" => ThemeId.DarkCursor,
        "Dark.Slate" => ThemeId.DarkSlate,
        _ => ThemeId.Light,
    };
    public static void Apply(ThemeId id)
    {
        // With no running Application, nothing changes, including Current.
        if (Application.Current == null) return;
        var newDict = new ResourceDictionary { Source = new Uri(GetResourcePath(id), UriKind.Relative) };
        var merged = Application.Current.Resources.MergedDictionaries;
        var old = merged.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Colors/Colors."));
        if (old != null)
        {
            int idx = merged.IndexOf(old);
            merged.RemoveAt(idx);
            // Keeping the old index keeps the colour dictionary in the same place in the lookup
            // order relative to the other merged dictionaries.
            merged.Insert(idx, newDict);
        }
        else { merged.Insert(0, newDict); }
        Current = id;
        DwmTitlebar.ApplyToAll(dark: id != ThemeId.Light);
    }
    public static bool IsDark => Current != ThemeId.Light;
}
