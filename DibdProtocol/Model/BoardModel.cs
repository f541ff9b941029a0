using System.Text.RegularExpressions;

namespace DibdProtocol.Model;

/// <summary>
/// Board model id such as "DB520", "PD318SE" or "DB502-A": letters, the model number, then a variant suffix.
/// Boards that differ only in the suffix share the <see cref="Number"/>.
/// </summary>
public sealed partial record BoardModel(string Prefix, int Number, string Suffix)
{
    [GeneratedRegex(@"^([A-Za-z]+)(\d{1,6})([A-Za-z0-9_\-]*)$")]
    private static partial Regex IdPattern();

    /// <summary>Parses a model id (blanks around it ignored, letters kept as written); null when it is not one.</summary>
    public static BoardModel? TryParse(string? modelId)
    {
        var m = IdPattern().Match(modelId?.Trim() ?? "");
        return m.Success ? new BoardModel(m.Groups[1].Value, int.Parse(m.Groups[2].Value), m.Groups[3].Value) : null;
    }

    public override string ToString() => $"{Prefix}{Number}{Suffix}";
}
