/*
 * Turns the two preview inputs, the simulator's HEX grid and a typed ASCII message packet, into
 * DisplayMessageSpec values plus preview warnings, and reports failures as result values rather
 * than exceptions. The HEX paths hand building to the view model and turn any exception into a
 * HexBuildError warning and an error string. The ASCII path checks the `![00…!]` wrapper and tries
 * the strict AttributeCodeParser first. Only if that fails does it run a local lenient parser over
 * the same inner text. The lenient parser reads leading slash attributes into header fields, then
 * walks the body, recording one colour value per kept character.
 */
using System.Collections.Immutable;
using DalnoDex.Desktop.ViewModels;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
// The program's view models also hold a FontGroup class; here the message font group is meant.
using FontGroup = DibdProtocol.Model.FontGroup;

namespace DalnoDex.Desktop.Services.Preview;

/// <summary>설비3 §3.7 입력 프리부 — HEX·ASCII → 단일 정본(DisplayMessageSpec)</summary>
public static class PreviewInputAdapter
{
    /// <summary>Contract_HEX설비 §4.1~4.3: Simulator HEX 그리드 → PROTO_COMM BuildPath만</summary>
    public static InputResult FromHexGrid(SimulatorViewModel vm)
    {
        // Any exception from the view model's build is caught here, so the caller gets a null spec
        // plus a warning instead of a throw.
        try
        {
            var spec = vm.ToDisplayMessageSpec();
            return new InputResult(spec, ImmutableArray<PreviewWarning>.Empty, null);
        }
        catch (Exception ex)
        {
            var w = ImmutableArray.Create(
                new PreviewWarning(PreviewWarningKind.HexBuildError,
                    $"HEX 빌드: {ex.Message}"));
            // The exception message appears twice: inside the warning text and as the result's
            // error field.
            return new InputResult(null, w, ex.Message);
        }
    }

    /// <summary>Contract_HEX설비 §4.3.1: 3섹션 — 활성 섹션별 스냅샷 입력.
    /// 실패 시 빈 딕셔너리와 HEX 빌드 경고를 돌려준다.</summary>
    public static AllSectionsInputResult FromHexGridAllSections(SimulatorViewModel vm)
    {
        try
        {
            var specs = vm.SnapshotActiveSections();
            return new AllSectionsInputResult(specs, ImmutableArray<PreviewWarning>.Empty, null);
        }
        catch (Exception ex)
        {
            var w = ImmutableArray.Create(
                new PreviewWarning(PreviewWarningKind.HexBuildError, $"HEX 빌드: {ex.Message}"));
            // On failure an empty dictionary is returned, not null, so callers can enumerate
            // sections without a null check.
            return new AllSectionsInputResult(
                new Dictionary<byte, DisplayMessageSpec>(), w, ex.Message);
        }
    }

    /// <summary>Contract_HEX설비 §5: ASCII 문구 패킷(![00{t}…!]) → 정본. Strict 우선, Lenient 폴백.</summary>
    public static InputResult FromAsciiPacket(string asciiText)
    {
        var warnings = ImmutableArray.CreateBuilder<PreviewWarning>();
        // Null, empty or whitespace input returns only an error string, with no warning added.
        if (string.IsNullOrWhiteSpace(asciiText))
            return new InputResult(null, warnings.ToImmutable(), "빈 ASCII 입력");

        var trimmed = asciiText.Trim();
        // Seven characters is the shortest valid packet: the four-character prefix, one msgType
        // character and the two-character suffix, as in "![001!]", which leaves an empty inner
        // text.
        if (!trimmed.StartsWith("![00", StringComparison.Ordinal)
            || !trimmed.EndsWith("!]", StringComparison.Ordinal)
            || trimmed.Length < 7)
        {
            warnings.Add(new PreviewWarning(
                PreviewWarningKind.AsciiWrapperMalformed,
                "ASCII 래퍼 손상: ![00{msgType}{payload}!] 형식 필요 (주소 0 + BCC 미사용만 지원)"));
            return new InputResult(null, warnings.ToImmutable(), "ASCII wrapper malformed");
        }

        // Index 4 is the message-type character right after the "![00" prefix.
        var outerMsgType = trimmed[4];
        // Drops the five-character prefix and the two-character suffix; for "![000ABC!]" (length
        // 10) this is Substring(5, 3), giving "ABC".
        var inner = trimmed.Substring(5, trimmed.Length - 5 - 2);

        var strictOk = AttributeCodeParser.TryParse(
            inner, out var strictSpec, out var err, out var strictWarn);

        if (strictOk)
        {
            // The outer msgType is restored only when the strict parser reports HexCellMissing:
            // '1' maps to 1 and any other character maps to 0.
            if (strictWarn.HasFlag(AsciiParseWarn.HexCellMissing) && strictSpec is not null)
            {
                var expectedMsgType = outerMsgType == '1' ? (byte)1 : (byte)0;
                if (strictSpec.Header.MsgType != expectedMsgType)
                {
                    // The with expressions produce copies that differ only in the header's
                    // MsgType.
                    strictSpec = strictSpec with
                    {
                        Header = strictSpec.Header with { MsgType = expectedMsgType }
                    };
                    warnings.Add(new PreviewWarning(
                        PreviewWarningKind.MsgTypeLossy,
                        $"ASCII msgType={outerMsgType} 복원 (pageIdx=0 lossy)"));
                }
            }

            return new InputResult(strictSpec, warnings.ToImmutable(), null);
        }

        // The same warnings builder is passed in, so warnings the lenient parser adds still reach
        // the returned result.
        var lenientSpec = TryParseLenientPacket(inner, outerMsgType, warnings, out var lenientFail);
        if (lenientSpec is not null)
            return new InputResult(lenientSpec, warnings.ToImmutable(), null);

        // Both the strict and the lenient failure reasons are kept in the warning and the error
        // string.
        warnings.Add(new PreviewWarning(
            PreviewWarningKind.AsciiParseError,
            $"ASCII 파싱: strict={err}, lenient={lenientFail}"));
        return new InputResult(null, warnings.ToImmutable(), $"strict={err}, lenient={lenientFail}");
    }

    /// <summary>Strict 실패 시 Lenient. repeat 01~09→그대로, 10~18→(n-9)×10, 00→0, 그 외→99.
    /// 기본값: 색=3, 모드=0, 반복=99, 진입=1, 인코딩=0, 속도=3, 변환=1, 높이=1, 스크롤=20/02.
    /// 문구 패킷(msgType '0'·'1')만 받고 그 외는 거부한다.</summary>
    private static DisplayMessageSpec? TryParseLenientPacket(
        string inner,
        char outerMsgType,
        ImmutableArray<PreviewWarning>.Builder warnings,
        out string? failReason)
    {
        // msgType '0'·'1'만 문구로 렌더, 그 외('!'·'?' 등)는 특수명령으로 보고 거부
        if (outerMsgType is not ('0' or '1'))
        {
            // Non-message packets are rejected before any attribute is read.
            failReason = $"문구 패킷 아님 (msgType '{outerMsgType}' — 특수명령 추정)";
            return null;
        }

        // These defaults stay in effect for every attribute the packet does not set.
        var page = 0;
        var pInc = false;
        var section = 0;
        var repeat = 99;
        var enter = 1;
        var encoding = 0;
        var speed = 3;
        var convert = 1;
        var height = 1;
        var scroll = 20;
        var wide = 2;
        var xPos = 0;
        var xWorking = 0;
        var yPos = 0;
        var yWorking = 0;
        var pause = 0;
        var color = 3;
        var colorExpanded = false;
        var group = 0;
        var mode = 0;

        var i = 0;
        // Consumes only the leading run of slash attributes; the first character that is not '/'
        // starts the body.
        while (i + 1 < inner.Length && inner[i] == '/')
        {
            var attr = FoldAttributeLetter(inner[i + 1]);
            var argWidth = attr switch
            {
                'D' or 'E' or 'F' or 'P' or 'S' or 'X' or 'Y' => 4,
                'B' => 3,
                'C' or 'G' or 'I' or 'K' or 'T' => attr is 'C' or 'G' or 'T' ? 1 : 2,
                _ => -1
            };
            // An unknown letter ends the header run, and that slash is then read as body text.
            if (argWidth < 0)
                break;

            if (attr == 'I')
            {
                // 정보문구 /I##(2자리)는 렌더하지 않고 경고만 남긴다
                if (!TryReadDigits(inner, i + 2, 2, out _))
                {
                    failReason = "/i 정보코드 자릿수 손상";
                    return null;
                }
                warnings.Add(new PreviewWarning(PreviewWarningKind.AsciiInfoCodeSkipped, "정보문구 /i 코드 — 미리보기 렌더 생략"));
                // Skips the slash, the letter and the two code digits.
                i += 4;
                continue;
            }

            // Here a malformed argument fails the whole parse, whereas in the body loop it would
            // just be copied as text.
            if (!TryReadDigits(inner, i + 2, argWidth, out var val))
            {
                failReason = $"/{attr} 속성 자릿수 손상";
                return null;
            }

            switch (attr)
            {
                case 'P':
                    // Four-digit arguments split into their high and low digit pairs: /P0102 gives
                    // val 102, so page 1 and section 2.
                    page = val / 100;
                    section = val % 100;
                    pInc = true;
                    break;
                case 'D':
                    repeat = val / 100;
                    enter = val % 100;
                    break;
                case 'F':
                    encoding = val / 100;
                    speed = val % 100;
                    break;
                case 'E':
                    convert = val / 100;
                    height = val % 100;
                    break;
                case 'S':
                    scroll = val / 100;
                    wide = val % 100;
                    break;
                case 'X':
                    xPos = val / 100;
                    xWorking = val % 100;
                    break;
                case 'Y':
                    yPos = val / 100;
                    yWorking = val % 100;
                    break;
                case 'B':
                    pause = val;
                    break;
                case 'C':
                    // After a /K, a /C digit is folded into the extended 0x100 range; before one,
                    // the digit is stored as is.
                    color = colorExpanded ? 0x100 | (val & 0x3F) : val;
                    break;
                case 'G':
                    mode = val;
                    break;
                case 'T':
                    group = val;
                    break;
                case 'K':
                    // /K 직접 컬러 번호(00~63)
                    if (val > 63)
                    {
                        failReason = $"/K 색 번호 {val} 범위 밖(00~63)";
                        return null;
                    }
                    // Bit 0x100 marks a direct colour number: /K15 gives 0x10F.
                    color = 0x100 | val;
                    colorExpanded = true;
                    break;
            }

            // Moves past the slash, the letter and the argument digits.
            i += 2 + argWidth;
        }

        // The encoding number must name a defined CharCode value.
        if (!Enum.IsDefined(typeof(CharCode), (byte) encoding))
        {
            failReason = $"/F 인코딩 {encoding} 범위 밖";
            return null;
        }

        // /T 범위 밖은 조용히 비트로 접지 않고 거부
        if (group is < 0 or > 3)
        {
            failReason = $"/T 폰트그룹 {group} 범위 밖";
            return null;
        }

        // /P 섹션 0~3
        if (section is < 0 or > 3)
        {
            failReason = $"/P 섹션 {section} 범위 밖";
            return null;
        }

        var inBlock = new System.Text.StringBuilder(inner.Length - i);
        var paramPerChar = new List<int>(inner.Length - i);
        // The starting body colour keeps extended values from 0x100 to 0x13F and otherwise uses
        // the low three bits: /C9 gives 1.
        var paramCur = color >= 0x100 && color <= 0x13F ? color : color & 0x07;
        var paramExpanded = false;
        while (i < inner.Length)
        {
            if (inner[i] == '/' && i + 1 < inner.Length)
            {
                var attr = FoldAttributeLetter(inner[i + 1]);
                if (attr == 'C' && TryReadDigits(inner, i + 2, 1, out var midC))
                {
                    // Setting paramExpanded makes the per-character colours get emitted even when
                    // no /K was used.
                    paramCur = colorExpanded ? 0x100 | (midC & 0x3F) : midC & 0x07;
                    paramExpanded = true;
                    i += 3;
                    continue;
                }

                if (attr == 'K' && TryReadDigits(inner, i + 2, 2, out var midK))
                {
                    // 본문 중간 /K도 00~63 밖이면 거부
                    if (midK > 63)
                    {
                        failReason = $"/K 색 번호 {midK} 범위 밖(00~63)";
                        return null;
                    }

                    paramCur = 0x100 + midK;
                    colorExpanded = true;
                    paramExpanded = true;
                    i += 4;
                    continue;
                }

                if (attr == 'G' && TryReadDigits(inner, i + 2, 1, out var midG))
                {
                    // A mid-body /G sets the mode for the whole message, so the last one wins.
                    mode = midG;
                    i += 3;
                    continue;
                }

                if (attr == 'T' && TryReadDigits(inner, i + 2, 1, out _))
                {
                    warnings.Add(new PreviewWarning(PreviewWarningKind.AsciiPartialAttributes, "본문 중간 /T 그룹 전환 — 미리보기 미지원, 무시"));
                    i += 3;
                    continue;
                }

                if (attr == 'I' && TryReadDigits(inner, i + 2, 2, out _))
                {
                    warnings.Add(new PreviewWarning(PreviewWarningKind.AsciiInfoCodeSkipped, "정보문구 /i 코드 — 미리보기 렌더 생략"));
                    i += 4;
                    continue;
                }
            }

            // Each kept character records the current colour, so paramPerChar always has the same
            // length as the text.
            inBlock.Append(inner[i]);
            paramPerChar.Add(paramCur);
            i++;
        }

        var raw = inBlock.ToString();
        // 본문 중간 색 전환이나 /K 사용 시 글자별 색을 싣는다
        var emitCharColors = paramExpanded || colorExpanded;
        // A /P page of 1 or more is encoded as page + 1 (/P0200 gives 3); otherwise an outer '1'
        // gives 1 and '0' gives 0.
        var pageEnc = pInc && page >= 1 ? (byte) (page + 1) : (byte) (outerMsgType == '1' ? 1 : 0);
        var fontGroup = group switch
        {
            1 => FontGroup.Bold,
            2 => FontGroup.Italic,
            3 => FontGroup.BoldItalic,
            _ => FontGroup.Normal
        };
        // The header keeps only the low three bits of colour and mode: 0x10F gives 7.
        var colorN = (byte) (color & 7);
        var modeN = (byte) (mode & 7);
        NormalizedCharColors? charColors = emitCharColors ? new NormalizedCharColors(raw, paramPerChar.ToArray()) : null;
        // An empty body resets colour, mode, font group and character colours to their neutral
        // values.
        if (raw.Length == 0)
        {
            colorN = 0;
            modeN = 0;
            fontGroup = FontGroup.Normal;
            charColors = null;
        }

        // Reserved is fixed at 0, and repeat goes through the lenient digit mapping below.
        var header = new DisplayMessageHeader(
            MsgType: pageEnc,
            SectionNo: (byte) section,
            Repeat: LenientRepeatToByte(repeat),
            Enter: (byte) enter,
            Encoding: unchecked((CharCode) (byte) encoding),
            Speed: (byte) speed,
            Convert: (byte) convert,
            Height: (byte) height,
            Reserved: 0,
            ScrollStart: (byte) scroll,
            ScrollWide: (byte) wide,
            XPos: (byte) xPos,
            YPos: (byte) yPos,
            XWorking: (byte) xWorking,
            YWorking: (byte) yWorking,
            PausePeriod: (byte) pause);
        var spec = new DisplayMessageSpec(header, new TextRun(raw, charColors, colorN, modeN), fontGroup);

        failReason = null;
        return spec;
    }

    /// <summary>
    /// Folds ASCII lowercase letters to uppercase by subtracting 32, so "/c" acts like "/C"; other
    /// characters pass through unchanged.
    /// </summary>
    private static char FoldAttributeLetter(char c)
        => c is >= 'a' and <= 'z' ? (char) (c - 32) : c;

    /// <summary>
    /// Reads exactly count ASCII digits from start as a decimal number: "0102" gives 102. It
    /// returns false if any character is not a digit.
    /// </summary>
    private static bool TryReadDigits(string src, int start, int count, out int value)
    {
        value = 0;
        // Checks the bounds before indexing, so an argument cut short by the end of the text fails
        // instead of throwing.
        if (start + count > src.Length)
            return false;
        for (var j = 0; j < count; j++)
        {
            var ch = src[start + j];
            if (ch is < '0' or > '9')
                return false;
            value = value * 10 + (ch - '0');
        }

        return true;
    }

    /// <summary>
    /// Values 1 to 9 are kept, 10 to 18 become tens (12 gives 30, 18 gives 90), 0 and 99 are kept,
    /// and every other value becomes 99.
    /// </summary>
    private static byte LenientRepeatToByte(int repeatDigits)
        => repeatDigits switch
        {
            >= 1 and <= 9 => (byte) repeatDigits,
            >= 10 and <= 18 => (byte) ((repeatDigits - 9) * 10),
            99 => 99,
            0 => 0,
            _ => 99
        };
}
