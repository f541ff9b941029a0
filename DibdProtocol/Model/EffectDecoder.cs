namespace DibdProtocol.Model;

/// <summary>Decodes the HEX effect byte (header bytes 6 and 7) into kind and direction.</summary>
public static class EffectDecoder
{
    // (first code, kind, number of directions); direction = code - first code. Row i is EditorData effect index i.
    internal static readonly (byte First, EffectType Type, int Count)[] Table =
    [
        (1, EffectType.Static, 5),
        (6, EffectType.Move, 4),
        (12, EffectType.Wipe, 4),
        (18, EffectType.Blind, 4),
        (24, EffectType.Curtain, 4),
        (35, EffectType.Zoom, 5),
        (40, EffectType.Rotate, 4),
        (44, EffectType.BgFlash, 5),
        (49, EffectType.TextFlash, 5),
        (54, EffectType.Effect3D, 1),
    ];

    /// <summary>
    /// 0 → <see cref="EffectType.None"/>; 55 is text flash "all at once" (direction 5); codes in the gaps → <see cref="EffectType.Unknown"/>.
    /// <c>Variant</c> is always 0: no code carries a sub-variant.
    /// </summary>
    public static (EffectType Type, int Direction, int Variant) DecodeHexByte(byte code)
    {
        if (code == 0) return (EffectType.None, 0, 0);
        if (code == 55) return (EffectType.TextFlash, 5, 0);
        foreach (var (first, type, count) in Table)
        {
            if (code >= first && code < first + count) return (type, code - first, 0);
        }
        return (EffectType.Unknown, 0, 0);
    }
}
