using System;
using System.IO;

namespace DalnoDex.Desktop.Helpers;

/// <summary>이미지→.dat 저장 시 파일명: 원본 확장자만 .dat로 바꿈(경로 제거·특수문자 치환). 확장자 포함 33자 이하로 자르기.</summary>
public static class DatFileNamer
{
    private const string Extension = ".dat";

    /// <summary>메시지 파일 이름 기본(PC TM38): stem+".dat" 합이 대소문자 포함 33자를 넘지 않게 본체(확장자 제외)를 자름</summary>
    private const int MaxWireChars = 33;

    /// <summary>목록 내 동일 파일명일 때 <c>_2</c>, <c>_3</c>, … (구형과 동일)</summary>
    private const int MaxSuffixSeq = 999;

    /// <summary>
    /// 순수 계산: UI/갱신 없음.
    /// <list type="bullet">
    /// <item>원본 확장자는 무시하고 결과는 항상 <c>.dat</c>. 경로 문자 제거(원본 <c>.png</c> → <c>b0001000621.dat</c>).</item>
    /// <item>현재 파일 슬롯이 원본에서 온 이미지라면 동일 후보일 때 ( _2… ) 붙지 않음: 내장 슬롯명과 원본 동일.</item>
    /// <item>목록 충돌은 이후 <c>_2.dat</c>, <c>_3.dat</c>, …(본체는 그때마다 33 규칙으로 자름, 구형과 동일).</item>
    /// <item>본체가 너무 길면 33자 규칙 전까지 자름. <paramref name="fallbackEntryIndex"/>는 _k로 소진될 때만(구형: 1 시작이므로 k가 너무 크면 생김).</item>
    /// </list>
    /// </summary>
    public static (string FileName, bool Truncated) BuildFileName(
        string originalFileName,
        string? currentEntryPath,
        Func<string, bool> fileNameExists,
        int? fallbackEntryIndex = default)
    {
        var stem = Path.GetFileNameWithoutExtension(originalFileName);
        // An empty or whitespace stem becomes "image" before invalid characters are replaced.
        if (string.IsNullOrWhiteSpace(stem))
            stem = "image";
        foreach (var ch in Path.GetInvalidFileNameChars())
            stem = stem.Replace(ch, '_');
        var anyTruncate = TruncateStemIfNeeded(ref stem);

        var curName = string.IsNullOrEmpty(currentEntryPath) ? null : Path.GetFileName(currentEntryPath);
        var wire0 = stem + Extension;
        // The current entry keeps its own name without a suffix. The comparison ignores case.
        if (string.Equals(wire0, curName, StringComparison.OrdinalIgnoreCase))
            return (wire0, anyTruncate);

        if (!fileNameExists(wire0))
            return (wire0, anyTruncate);

        for (var k = 2; k <= MaxSuffixSeq; k++)
        {
            var suf = "_" + k;
            var sb = stem;
            // Each try cuts the untruncated stem again so the suffix fits. For a 40-char stem,
            // "_2" leaves 27 chars, and "_10" leaves 26.
            anyTruncate |= TruncateStemIfNeeded(ref sb, suf.Length);
            var wire = sb + suf + Extension;
            if (string.Equals(wire, curName, StringComparison.OrdinalIgnoreCase))
                return (wire, anyTruncate);

            if (!fileNameExists(wire))
                return (wire, anyTruncate);
        }

        // Reached only when _2 through _999 all exist. Neither fallback name is checked against
        // the list.
        if (fallbackEntryIndex is { } idx)
            return ($"msg{idx:D3}.dat", anyTruncate);
        return (stem + "_" + (MaxSuffixSeq + 1) + Extension, anyTruncate);
    }

    /// <param name="suffixLength">예: _2 이면 2, 없으면 0</param>
    private static bool TruncateStemIfNeeded(ref string stem, int suffixLength = 0)
    {
        // With no suffix the stem may hold up to 29 chars, since 33 minus ".dat" is 29.
        var maxBase = MaxWireChars - Extension.Length - suffixLength;
        if (maxBase < 1)
            maxBase = 1;
        if (stem.Length <= maxBase)
            return false;

        var cut = maxBase;
        // Steps back one char so a surrogate pair is not split, which would leave a lone high
        // surrogate.
        if (cut > 1 && char.IsHighSurrogate(stem[cut - 1]))
            cut--;
        stem = stem.Substring(0, cut);
        return true;
    }
}
