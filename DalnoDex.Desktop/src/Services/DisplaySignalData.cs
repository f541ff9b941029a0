/*
 * Holds a fixed catalog of display panel signal entries and turns UI choices (panel, color order,
 * scan option) into the ASCII characters, bytes and pattern strings sent to a device.
 * ResolveSelectedIndex maps a stored selection to a position in Signals, either by name or by an
 * older numeric index counted over a list that lacks the SM16380 entry. The color-order and
 * scan-order helpers return 1-based codes, and ApplyColorOrder writes the chosen color order into
 * a signal string's C field.
 */
using DibdProtocol.Model;
using System.Text.RegularExpressions;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// One catalog row. Some rows leave AsciiCode and HexData empty and carry only a SignalString, and
/// a few have no SignalString at all.
/// </summary>
public record SignalEntry(
    string Name,
    string AsciiCode,
    byte[] HexData,
    string? SignalString = null,
    string[]? ScanOptions = null,
    FirmwareVersion? MinFirmware = null);

public static class DisplaySignalData
{
    /// <summary>
    /// This name is both an entry's Name in Signals and the key ResolveSelectedIndex uses to find
    /// or exclude that entry, so the two must stay identical.
    /// </summary>
    public const string Sm16380Name = "SM16380 128x64";

    /// <summary>
    /// A stored legacy index with this value resolves to the SM16380 entry instead of being looked
    /// up in the legacy list.
    /// </summary>
    private const int DevBuild454Sm16380Index = 45;

    /// <summary>
    /// A non-empty saved name takes priority. An unknown name falls to 0 and does not fall back to
    /// legacyIndex.
    /// </summary>
    public static int ResolveSelectedIndex(string? savedName, int legacyIndex)
    {
        if (!string.IsNullOrEmpty(savedName))
        {
            var nameIndex = Array.FindIndex(Signals, x => x.Name == savedName);
            return nameIndex >= 0 ? nameIndex : 0;
        }

        // Legacy indices count positions in Signals with the SM16380 entry removed. For example,
        // legacyIndex 1 picks "16D-P16D1S10-1", which is at index 2 in Signals.
        var legacy = Signals.Where(x => x.Name != Sm16380Name).ToArray();
        // This check runs before the range check, so 45 never reaches the legacy lookup even
        // though it is in range.
        if (legacyIndex == DevBuild454Sm16380Index)
            return Array.FindIndex(Signals, x => x.Name == Sm16380Name);
        // The mapping goes through Name, which relies on names being unique, because several
        // entries share an AsciiCode. Negative or too-large indices return 0.
        if (legacyIndex >= 0 && legacyIndex < legacy.Length)
            return Array.FindIndex(Signals, x => x.Name == legacy[legacyIndex].Name);
        return 0;
    }

    /// <summary>
    /// Both converters are 1-based with no range check. Index 0 ("RGB") gives '1' or 1, and index 6
    /// ("NC1") gives '7' or 7.
    /// </summary>
    public static char ColorOrderToAscii(int index) => (char)('1' + index);
    public static byte ColorOrderToHex(int index) => (byte)(index + 1);

    // Number of catalog entries that carry a scan pattern string.
    public static int PatternSignalCount => Signals.Count(s => s.SignalString is not null);

    // Distinct pattern strings across those entries.
    public static int DistinctPatternCount =>
        Signals.Where(s => s.SignalString is not null)
               .Select(s => s.SignalString!)
               .Distinct()
               .Count();

    /// <summary>
    /// Null or empty input is returned unchanged, as is any index outside ColorOrderNames.
    /// </summary>
    public static string ApplyColorOrder(string signalString, int colorOrderIndex)
    {
        if (string.IsNullOrEmpty(signalString))
            return signalString;
        if (colorOrderIndex < 0 || colorOrderIndex >= ColorOrderNames.Length)
            return signalString;
        return Regex.Replace(signalString, @"C[0-7](?=I\d)", $"C{colorOrderIndex + 1}",
                             RegexOptions.None, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Only the two entries with ScanOptions get codes other than '1'. Index 0, or any index beyond
    /// the option list, falls to '1'. The mapping must match ScanOrderToHex.
    /// </summary>
    public static char ScanOrderToAscii(SignalEntry signal, int scanIndex)
    {
        if (signal.Name == "08D-P64D1S21")
            return scanIndex switch { 1 => '5', 2 => '6', _ => '1' };
        if (signal.Name == "04D-P32D2S61")
            return scanIndex switch { 1 => '2', 2 => '3', _ => '1' };
        return '1';
    }

    /// <summary>
    /// Byte counterpart of ScanOrderToAscii with the same values, e.g. "08D-P64D1S21" at scanIndex
    /// 2 gives 6.
    /// </summary>
    public static byte ScanOrderToHex(SignalEntry signal, int scanIndex)
    {
        if (signal.Name == "08D-P64D1S21")
            return scanIndex switch { 1 => (byte)5, 2 => (byte)6, _ => (byte)1 };
        if (signal.Name == "04D-P32D2S61")
            return scanIndex switch { 1 => (byte)2, 2 => (byte)3, _ => (byte)1 };
        return 1;
    }

    // Driver-board choices offered for the panel types that support more than one.
    private static readonly string[] ScanOptions64D1S21 = ["138 IC", "595 IC", "SUM2017TD IC"];

    /// <summary>
    /// Both option arrays are declared above Signals on purpose. Static initializers run in textual
    /// order, so moving them below Signals would leave those entries' ScanOptions null.
    /// </summary>
    private static readonly string[] ScanOptions32D2S61 = ["138 IC", "L800", "NO IC"];

    /// <summary>
    /// Index positions matter because ResolveSelectedIndex and stored legacy indices depend on this
    /// order. Inserting or reordering entries shifts what saved numbers resolve to.
    /// </summary>
    public static readonly SignalEntry[] Signals =
    [
        new("32D-P16D1S11", "052B111", [0x00, 0x20, 0x01, 0x11], "S32D1T1C0I0W16P1_a16"),
        new(Sm16380Name, "",      [],                                                "S32D1T1C0I7W128P0_a64a64",
            MinFirmware: FirmwareVersion.MinSpwmSignalVersion),
        new("16D-P16D1S10-1", "052A110", [0x00, 0x10, 0x01, 0x01], "S16D1T2C0I0W16P0_a16"),
        new("16D-P16D1S11",   "052A111", [0x00, 0x10, 0x01, 0x11], "S16D1T1C0I0W16P0_a16"),
        new("16D-P16D1S21",   "052A121", [0x00, 0x10, 0x01, 0x21], "S16D2T1C0I0W16P0_a16"),
        new("16D-P16D1S31",   "052A131", [0x00, 0x10, 0x01, 0x31], "S16D1T1C0I0W128P2_q64a64"),
        new("16D-P16D1S41",   "052A141", [0x00, 0x10, 0x01, 0x41], "S16D1T1C0I0W64P2_qa32"),
        new("08D-P16D2S10-1^9",   "0528210", [0x00, 0x08, 0x02, 0x10], "S08D2T1C0I0W16P4_a16"),
        new("08D-P16D2S11-1^9",   "0528211", [0x00, 0x08, 0x02, 0x11], "S08D2T1C0I0W16P0_a16"),
        new("08D-P16D2S21",     "0528221", [0x00, 0x08, 0x02, 0x21], "S08D2T1C0I0W16P5_a16"),
        new("08D-P16D2S23-1^2", "0528223", [0x00, 0x08, 0x02, 0x23], "S08D2T1C0I0W16P4_a16"),
        new("08D-P16D2S31-9^1", "0528231", [0x00, 0x08, 0x02, 0x31], "S08D2T1C0I0W16P0_a16"),
        new("08D-P16D2S81", "0528281", [0x00, 0x08, 0x02, 0x81], null),
        new("08D-P32D1S11",   "0528111", [0x00, 0x08, 0x01, 0x11], "S08D1T1C0I0W32P0_a16i16"),
        new("08D-P32D1S12",   "0528112", [0x00, 0x08, 0x01, 0x12], "S08D1T1C0I0W32P0_i4a4X4"),
        new("08D-P32D1S22-9<1","0528122", [0x00, 0x08, 0x01, 0x22], "S08D1T1C0I0W32P0_i16a16"),
        new("08D-P32D1S31", "0528131", [0x00, 0x08, 0x01, 0x31], "S08D1T1C0I0W128P0_i64a64"),
        new("08D-P32D1S32", "0528132", [0x00, 0x08, 0x01, 0x32], "S08D1T1C0I0W128P0_i64a64"),
        new("08D-P64D1S21", "0528121", [0x00, 0x08, 0x01, 0x21], "S08D1T1C0I0W32P0_i16a16", ScanOptions: ScanOptions64D1S21),
        new("08D-P64D1S31", "0528131", [0x00, 0x08, 0x01, 0x31], "S08D1T1C0I0W128P0_i64a64"),
        new("08D-P64D1S41-11",   "0528141", [0x00, 0x08, 0x01, 0x41], "S08D1T1C0I0W128P0_i64a64"),
        new("08D-P64D1S61", "0528161", [0x00, 0x08, 0x01, 0x61], "S08D1T1C0I0W64P0_i32a32"),
        new("08D-P64D1S71", "0528171", [0x00, 0x08, 0x01, 0x71], "S08D1T1C0I0W32P0_a8i_8X2"),
        new("08D-P64D1S91-11",   "0528191", [0x00, 0x08, 0x01, 0x91], "S08D1T1C0I0W32P0_a16i16"),
        new("08D-P128D1S42", "0528142", [0x00, 0x08, 0x01, 0x42], "S08D1T1C0I0W128P0_i64a64"),
        new("08D-P128D1S51", "0528151", [0x00, 0x08, 0x01, 0x51], "S08D1T1C0I0W64P0_a32i32"),
        new("04D-P16D4S11-1^5^9^13", "0524411", [0x00, 0x04, 0x04, 0x11], "S04D4T1C0I0W16P7_a16"),
        new("04D-P16D4S21-1^5^9^13", "0524421", [0x00, 0x04, 0x04, 0x21], null),
        new("04D-P32D2S11", "0524211", [0x00, 0x04, 0x02, 0x11], "S04D2T1C0I0W32P0_a16e16"),
        new("04D-P32D2S21", "0524221", [0x00, 0x04, 0x02, 0x21], "S04D2T1C0I0W32P0_e8a8X2"),
        new("04D-P32D2S31-2<1^4<3", "0524231", [0x00, 0x04, 0x02, 0x31], "S04D2T1C0I0W32P6_b16a16"),
        new("04D-P32D2S41", "0524241", [0x00, 0x04, 0x02, 0x41], "S04D2T1C0I0W32P0_a8e8X2"),
        new("04D-P32D2S51", "0524251", [0x00, 0x04, 0x02, 0x51], "S04D2T1C0I0W32P0_e8a_8X2"),
        new("04D-P32D2S61", "0524261", [0x00, 0x04, 0x02, 0x61], "S04D2T1C0I0W32P0_a_8e8X2", ScanOptions: ScanOptions32D2S61),
        new("04D-P32D2S71", "0524271", [0x00, 0x04, 0x02, 0x71], "S04D2T1C0I0W32P0_ea16"),
        new("04D-P64D1S11",   "0524111", [0x00, 0x04, 0x01, 0x11], "S04D1T1C0I0W64P0_i_8m8a_8e8X2"),
        new("04D-D2-SA1-A4E8A8E8A4", "05242:1", [0x00, 0x04, 0x02, 0xA1], null),
        new("04D-D2-SA1-A4E8A8E8", "05242:2", [0x00, 0x04, 0x02, 0xA2], null),
        new("02D-P64D2S21", "0522221", [0x00, 0x02, 0x02, 0x21], "S02D2T1C0I0W128P0_e_8g8X4_a_8c8X4"),
        new("02D-P64D2S31", "0522231", [0x00, 0x02, 0x02, 0x31], "S02D2T1C0I0W64P0_e_8g8X2_a_8c8X2"),
        new("02D-P64D2S41", "0522241", [0x00, 0x02, 0x02, 0x41], "S02D2T1C0I0W64P0_a4c4e4g4X4"),
        new("02D-P128D2S21",  "0522121", [0x00, 0x02, 0x01, 0x21], "S02D2T0C0I0W64P0_ac_4eg4X4"),
        new("02D-P256D2S41",  "0522241", [0x00, 0x02, 0x02, 0x41], "S02D2T1C0I0W64P0_a4c4e4g4X4"),
        new("01D-P64D4S21-4^8^12^16", "0521421", [0x00, 0x01, 0x04, 0x21], "S01D4T0C0I0W64P7_ab8cd8X2"),
        new("01D-P128D2S21",  "0521221", [0x00, 0x01, 0x02, 0x21], null),
        new("01D-P128D2S31",  "0521231", [0x00, 0x01, 0x02, 0x31], null),
        new("P6 3535 32x16 8S", "",   [], "S08D2T1C4I0W16P0_a16"),
        new("P3 2121 64x64 32S", "", [], "S32D1T1C5I0W64P0_a64"),
        new("P2.5 FM6124D 128x64 32S", "", [], "S32D1T1C0I0W128P0_a64a64"),
        new("YS-P3 SM16208 64x64 16S", "", [], "S16D1T1C6I0W128P2_q64a64"),
        new("VS300F111-1 IT1504 16x16", "", [], "S01D1T0C0I8W16P0_a16"),
        new("FM6363C 128x64 32S", "", [], "S32D1T1C0I9W128P0_a64a64"),
    ];

    /// <summary>
    /// The length of this array bounds ApplyColorOrder's valid indices. Indices 0 to 6 produce C1
    /// to C7, all inside the regex's [0-7], so a rewritten string can be rewritten again.
    /// </summary>
    public static readonly string[] ColorOrderNames = ["RGB", "RBG", "GRB", "GBR", "BRG", "BGR", "NC1"];
}
