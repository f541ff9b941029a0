namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// Immutable record carrying a screen size as row and column counts.
/// </summary>
public record ScreenSizeChangedEvent(int Rows, int Columns);
