using System.Text.RegularExpressions;

namespace DibdProtocol.Protocol;

/// <summary>
/// Checks display-signal (H2) strings such as <c>S08D1T1C0I0W128P0_i64a64</c>: the head (<see cref="H2Header"/>) and, after
/// <c>_</c>, the line pattern. A pattern is runs of row letters with a pixel count (<c>a16</c>; <c>ab8</c> = a8 + b8;
/// <c>a_8</c> = the run reversed), and <c>X</c>n repeats everything since the last repeat; a <c>_</c> before a letter only
/// separates. The pixels of the pattern must add up to W, or the board cuts the excess silently.
/// </summary>
public static partial class H2PatternValidator
{
    [GeneratedRegex(@"^S(\d{2})D(\d)T(\d)C(\d)I(\d)W(\d{1,4})P(\d)(?=_|$)")]
    private static partial Regex HeadRegex();

    public static bool TryParseHeader(string? signalString, out H2Header header)
    {
        header = default;
        var m = HeadRegex().Match(signalString?.Trim() ?? string.Empty);
        if (!m.Success) return false;
        int G(int i) => int.Parse(m.Groups[i].ValueSpan);
        header = new H2Header(G(1), G(2), G(3), G(4), G(5), G(6), G(7));
        return true;
    }

    /// <summary>(true, null) when the string keeps the rules; else false and a Korean warning.</summary>
    public static (bool Ok, string? Warning) Validate(string signalCode)
    {
        var s = signalCode?.Trim() ?? string.Empty;
        if (!TryParseHeader(s, out var h))
            return (false, "헤더 형식이 S##D#T#C#I#W#P# 가 아닙니다");
        if (h.Scan is not (1 or 2 or 4 or 8 or 16 or 32)) return (false, $"스캔 S{h.Scan:D2}은(는) 1/2/4/8/16/32 중 하나여야 합니다");
        if (h.DataLines is not (1 or 2 or 4)) return (false, $"데이터 선 D{h.DataLines}은(는) 1/2/4 중 하나여야 합니다");
        if (h.Decoder > 4) return (false, $"디코더 T{h.Decoder}은(는) 0~4 범위 밖입니다");
        if (h.ColorOrder > 7) return (false, $"색 순서 C{h.ColorOrder}은(는) 0~7 범위 밖입니다");
        if (h.PixelsPerLine == 0) return (false, "W는 0보다 커야 합니다");
        int us = s.IndexOf('_');
        if (us < 0 || us == s.Length - 1) return (false, "라인 패턴(_ 뒤)이 없습니다");
        if (!TrySumPattern(s[(us + 1)..], out int sum, out string? err)) return (false, err);
        if (sum != h.PixelsPerLine) return (false, $"패턴 합계 {sum}px ≠ W{h.PixelsPerLine}");
        return (true, null);
    }

    private static bool TrySumPattern(string p, out int total, out string? error)
    {
        total = 0;
        error = null;
        int group = 0, letters = 0, i = 0;
        while (i < p.Length)
        {
            char c = p[i];
            if (c is >= 'a' and <= 'z')
            {
                letters++;
                i++;
            }
            else if (c == '_')
            {
                bool beforeDigit = i + 1 < p.Length && char.IsAsciiDigit(p[i + 1]);
                bool beforeLetter = i + 1 < p.Length && p[i + 1] is >= 'a' and <= 'z';
                if (!(beforeDigit && letters > 0) && !(beforeLetter && letters == 0))
                    return Bad($"'_' 위치가 잘못되었습니다 ({i + 1}번째)", out error);
                i++;
            }
            else if (char.IsAsciiDigit(c))
            {
                if (letters == 0) return Bad($"숫자 앞에 행 문자가 없습니다 ({i + 1}번째)", out error);
                group += letters * ReadNumber(p, ref i);
                letters = 0;
            }
            else if (c == 'X')
            {
                i++;
                if (letters > 0 || group == 0 || i >= p.Length || !char.IsAsciiDigit(p[i]))
                    return Bad("X 반복 앞뒤가 잘못되었습니다", out error);
                total += group * ReadNumber(p, ref i);
                group = 0;
            }
            else
            {
                return Bad($"패턴에 쓸 수 없는 문자 '{c}'", out error);
            }
        }
        if (letters > 0) return Bad("마지막 행 문자에 픽셀 수가 없습니다", out error);
        total += group;
        return true;
    }

    private static int ReadNumber(string p, ref int i)
    {
        int n = 0;
        while (i < p.Length && char.IsAsciiDigit(p[i]) && n < 100_000) n = n * 10 + (p[i++] - '0');
        return n;
    }

    private static bool Bad(string message, out string? error)
    {
        error = message;
        return false;
    }
}
