using System;
using DibdProtocol.Model;

namespace DalnoDex.Desktop.Helpers;

public static class FontSizeMapper
{
    /// <summary>CCC 1-byte opcode (14px=1, 그 외 px/4-1을 1~16으로 제한)</summary>
    public static byte PxToOpcode(int fontPx)
    {
        if (fontPx == 14) return 1;
        // 14px is special-cased because 14/4-1 gives 2. Otherwise 8→1, 16→3, 64→15, and anything
        // from 68 up clamps to 16.
        return (byte)Math.Clamp(fontPx / 4 - 1, 1, 16);
    }

    /// <summary>CCC opcode -> 폰트 테이블 인덱스 (없으면 기본 5x7)</summary>
    public static int OpcodeToFontIndex(byte opcode)
    {
        var fonts = EditorData.Fonts;
        for (var i = 0; i < fonts.Length; i++)
            if (fonts[i].OpCode == opcode) return i;
        return 2;
    }

    public static int PxToFontIndex(int fontPx) => OpcodeToFontIndex(PxToOpcode(fontPx));

    /// <summary>"8"~"64" -> 폰트 인덱스, 잘못된 키는 기본(5x7) 인덱스 반환</summary>
    public static int KeyToFontIndex(string fontSizeKey) =>
        int.TryParse(fontSizeKey, out var fp) && fp > 0 ? PxToFontIndex(fp) : 2;
}
