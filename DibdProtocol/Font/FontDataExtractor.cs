namespace DibdProtocol.Font;

/// <summary>
/// Picks the part of a font body (the file without its 16-byte header) that a slot sends to the board.
/// Slots: 0 = ENG, 1 = KOR, 2 = USER. KOR types: 0 Johab-composed, 1 Unicode Hangul, 2 Unicode Kana, 3 Unicode Hanja,
/// 4 all of Unicode. ENG, USER, Johab and "all of Unicode" send the whole body.
/// <para>The other KOR types send one code-point range. Rule chosen here (no caller shows the body's start code): a body
/// that reaches the end of the range is a table indexed from U+0000 and the range is cut out of it; a shorter body is
/// taken to hold the range itself and its first glyphs (as many as the range has, at most) are sent.</para>
/// </summary>
public static class FontDataExtractor
{
    private const int EngSlot = 0, KorSlot = 1, UserSlot = 2;

    private static readonly (int First, int Last)?[] KorRanges =
    [
        null,               // 한글조합형: whole body
        (0xAC00, 0xD7A3),   // 유니코드 한글
        (0x3040, 0x30FF),   // 유니코드 가나
        (0x4E00, 0x9FFF),   // 유니코드 한자
        null,               // 유니코드 전체: whole body
    ];

    public static byte[] Extract(byte[] body, int slotIndex, int typeIndex, int bitmapSize)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (slotIndex is < EngSlot or > UserSlot)
            throw new ArgumentOutOfRangeException(nameof(slotIndex), slotIndex, "폰트 슬롯은 0(영어)·1(한글)·2(사용자)입니다.");
        if (bitmapSize <= 0) throw new ArgumentOutOfRangeException(nameof(bitmapSize), bitmapSize, "글자 크기 정보가 없습니다.");

        if (slotIndex != KorSlot) return (byte[])body.Clone();
        if (typeIndex < 0 || typeIndex >= KorRanges.Length)
            throw new ArgumentOutOfRangeException(nameof(typeIndex), typeIndex, "알 수 없는 한글 폰트 종류입니다.");
        if (KorRanges[typeIndex] is not var (first, last)) return (byte[])body.Clone();

        long rangeBytes = (long)(last - first + 1) * bitmapSize;
        long end = (long)(last + 1) * bitmapSize;
        if (body.LongLength >= end) return body[(int)(end - rangeBytes)..(int)end];
        int glyphs = (int)Math.Min(rangeBytes, body.LongLength) / bitmapSize;
        return body[..(glyphs * bitmapSize)];
    }
}
