using System.Globalization;

namespace DibdProtocol.Model;

/// <summary>
/// Board firmware version as the board reports it ("V4.1.5"); compared component by component.
/// </summary>
public sealed record FirmwareVersion(int Major, int Minor, int Patch) : IComparable<FirmwareVersion>
{
    /// <summary>
    /// First firmware with the full-string display signal (H2). The version is not written in the program; the SM16380
    /// signal, whose only form is an H2 string, needs <see cref="MinSpwmSignalVersion"/>, so H2 came no later: the same version is taken.
    /// </summary>
    public static FirmwareVersion MinH2Version { get; } = new(4, 1, 5);

    /// <summary>S-PWM (SM16380 128x64) signal: "V4.1.5+, DB520·DB720 전용" in the program's signal notes.</summary>
    public static FirmwareVersion MinSpwmSignalVersion { get; } = new(4, 1, 5);

    /// <summary>"V4.1.5", "v3.6", "4.3.0" (surrounding blanks allowed; a missing patch is 0). Anything else → null.</summary>
    public static FirmwareVersion? TryParse(string? text)
    {
        var s = text?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        if (s[0] is 'V' or 'v') s = s[1..];
        var parts = s.Split('.');
        if (parts.Length is < 2 or > 3) return null;
        var numbers = new int[3];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }
        return new FirmwareVersion(numbers[0], numbers[1], numbers[2]);
    }

    public bool MeetsMinimum(FirmwareVersion minimum) => CompareTo(minimum) >= 0;

    public int CompareTo(FirmwareVersion? other)
    {
        if (other is null) return 1;
        int c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        return c != 0 ? c : Patch.CompareTo(other.Patch);
    }

    public override string ToString() => $"V{Major}.{Minor}.{Patch}";
}
