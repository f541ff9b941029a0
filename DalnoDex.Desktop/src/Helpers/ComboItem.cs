namespace DalnoDex.Desktop.Helpers;

/// <summary>WPF ComboBox 아이템 (Key/Label)</summary>
public record ComboItem(string Key, string DisplayText)
{
    /// <summary>
    /// ComboBox shows an item's ToString when no display path is set, so Key stays hidden.
    /// </summary>
    public override string ToString() => DisplayText;
}
