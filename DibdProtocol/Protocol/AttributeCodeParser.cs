/*
 * Turns an ASCII message body back into a DisplayMessageSpec in two passes over one index: first
 * the fixed-width attributes up to /T, then the text, where colour codes become a per-character
 * colour list. Each attribute's digits are split into its fields and range-checked, and any
 * attribute left unset keeps a default and flags HexCellMissing. An unknown letter, a repeated
 * attribute, a short digit run or an out-of-range value ends the parse with a Korean error message
 * and a null spec. The page number is shifted back to the message type the builder started from.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using DibdProtocol.Model;

namespace DibdProtocol.Protocol;

/// <summary>
/// Strict reader of the body <see cref="AttributeCodeBuilder"/> writes (the part between <c>![00{t}</c> and <c>!]</c>).
/// Attributes are read up to <c>/T</c>; an attribute that is absent takes the board default and sets
/// <see cref="AsciiParseWarn.HexCellMissing"/>. In the text, <c>/C0</c>..<c>/C7</c> and <c>/K00</c>..<c>/K63</c> switch the colour;
/// everything else is text.
/// </summary>
public static class AttributeCodeParser
{
    public static bool TryParse(string inner, [NotNullWhen(true)] out DisplayMessageSpec? spec, out string? error, out AsciiParseWarn warnings)
    {
        spec = null;
        warnings = AsciiParseWarn.None;
        inner ??= string.Empty;
        // Board defaults for absent attributes (the same as the lenient preview reader).
        int page = 0, section = 0, repeat = 99, apply = 1, charCode = 0, fontLevel = 3, enter = 1, exit = 1;
        int speed = 20, hold = 2, sx = 0, ex = 0, sy = 0, ey = 0, bgImage = 0, fg = 3, mode = 0, group = 0;
        int color = -1;
        var seen = new HashSet<char>();
        int i = 0;
        // The loop stops at the first character that is not '/', or right after /T, so text after
        // /T may itself begin with '/'. Before /T, a '/' followed by a letter not in the table
        // fails.
        while (i + 1 < inner.Length && inner[i] == '/' && !seen.Contains('T'))
        {
            char letter = char.ToUpperInvariant(inner[i + 1]);
            int width = letter switch
            {
                'P' or 'D' or 'F' or 'E' or 'S' or 'X' or 'Y' => 4,
                'B' => 3,
                'K' or 'I' => 2,
                'C' or 'G' or 'T' => 1,
                _ => -1,
            };
            if (width < 0) return Fail($"알 수 없는 속성 /{inner[i + 1]}", out error);
            if (!seen.Add(letter)) return Fail($"속성 /{letter} 중복", out error);
            if (!TryDigits(inner, i + 2, width, out int v)) return Fail($"/{letter} 속성 자릿수 손상", out error);
            // Four-digit attributes hold two fields: /E0305 gives v = 305, so enter is 3 and exit
            // is 5. One- to three-digit attributes use v whole.
            int a = v / 100, b = v % 100;
            switch (letter)
            {
                case 'P': page = a; section = b; break;
                case 'D': repeat = a; apply = b; break;
                case 'F': charCode = a; fontLevel = b; break;
                case 'E': enter = a; exit = b; break;
                case 'S': speed = a; hold = b; break;
                case 'X': sx = a; ex = b; break;
                case 'Y': sy = a; ey = b; break;
                case 'B': bgImage = v; break;
                case 'C': fg = v; break;
                case 'G': mode = v; break;
                case 'T': group = v; break;
                case 'K':
                    if (v > 63) return Fail($"/K 색 번호 {v} 범위 밖(00~63)", out error);
                    color = 0x100 + v;
                    break;
            }
            i += 2 + width;
        }

        if (charCode > 3) return Fail($"/F 인코딩 {charCode} 범위 밖", out error);
        if (section > 3) return Fail($"/P 섹션 {section} 범위 밖", out error);
        if (group > 3) return Fail($"/T 폰트그룹 {group} 범위 밖", out error);
        if (fg > 7) return Fail($"/C 색 {fg} 범위 밖(0~7)", out error);
        if (bgImage > 255) return Fail($"/B 배경 {bgImage} 범위 밖", out error);
        // Codes 10..18 stand for tens, so 12 becomes a count of 30. 99 means endless, and 19..98
        // fail.
        if (AsciiToRepeat(repeat) is not { } count) return Fail($"/D 반복 {repeat:D2} 해석 불가", out error);
        foreach (char c in "PDFESXYBCGT")
            if (!seen.Contains(c)) warnings |= AsciiParseWarn.HexCellMissing;
        // The builder writes 00 for both realtime and page 1, so page 0 cannot tell them apart and
        // is flagged; the caller restores the type.
        if (page == 0) warnings |= AsciiParseWarn.HexCellMissing;

        bool perChar = color >= 0;
        // Starting from the default colour mirrors the builder, which writes a code only where the
        // colour changes from it. A /K among the attributes starts the text at that colour
        // instead.
        int current = perChar ? color : fg;
        var text = new StringBuilder(inner.Length - i);
        var colors = new List<int>(inner.Length - i);
        while (i < inner.Length)
        {
            if (inner[i] == '/' && i + 1 < inner.Length)
            {
                char letter = char.ToUpperInvariant(inner[i + 1]);
                // /C8 or /C9 fails the check and is kept as ordinary text, slash included.
                if (letter == 'C' && TryDigits(inner, i + 2, 1, out int c) && c <= 7)
                {
                    current = c;
                    perChar = true;
                    i += 3;
                    continue;
                }
                if (letter == 'K' && TryDigits(inner, i + 2, 2, out int k))
                {
                    if (k > 63) return Fail($"/K 색 번호 {k} 범위 밖(00~63)", out error);
                    current = 0x100 + k;
                    perChar = true;
                    i += 4;
                    continue;
                }
            }
            text.Append(inner[i]);
            // Colours are added in step with the text, so the list always matches the text length.
            colors.Add(current);
            i++;
        }

        string s = text.ToString();
        // Page p ≥ 1 becomes message type p + 1 (/P0300 gives 4), and page 0 becomes 0. Each field
        // taken from a pair is at most 99, so the byte casts keep it.
        var header = new DisplayMessageHeader(
            (byte)(page >= 1 ? page + 1 : 0), (byte)section, count, (byte)apply, (CharCode)charCode, (byte)fontLevel,
            (byte)enter, (byte)exit, (byte)group, (byte)speed, (byte)hold, (byte)sx, (byte)sy, (byte)ex, (byte)ey, (byte)bgImage);
        // Without any colour code the spec carries no per-character list, and the whole text takes
        // fg.
        NormalizedCharColors? charColors = perChar ? new NormalizedCharColors(s, colors.ToArray()) : null;
        spec = new DisplayMessageSpec(header, new TextRun(s, charColors, (byte)fg, (byte)mode), (FontGroup)group);
        error = null;
        return true;
    }

    /// <summary>ASCII repeat code → count: 0, 1..9 as is, 10..18 → (n−9)×10, 99 = endless; anything else is not a code.</summary>
    private static byte? AsciiToRepeat(int code) => code switch
    {
        <= 9 => (byte)code,
        >= 10 and <= 18 => (byte)((code - 9) * 10),
        99 => 99,
        _ => null,
    };

    /// <summary>
    /// Exactly count ASCII digits are required, and a run past the end of the string fails, so
    /// width 4 yields 0..9999.
    /// </summary>
    private static bool TryDigits(string s, int start, int count, out int value)
    {
        value = 0;
        if (start + count > s.Length) return false;
        for (int j = start; j < start + count; j++)
        {
            if (s[j] is < '0' or > '9') return false;
            value = value * 10 + (s[j] - '0');
        }
        return true;
    }

    /// <summary>
    /// spec stays null as set at entry, which keeps the NotNullWhen(true) contract.
    /// </summary>
    private static bool Fail(string message, out string? error)
    {
        error = message;
        return false;
    }
}
