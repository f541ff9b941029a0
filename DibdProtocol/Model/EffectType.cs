namespace DibdProtocol.Model;

/// <summary>Kind of an entrance / exit effect, as decoded by <see cref="EffectDecoder.DecodeHexByte"/>.</summary>
public enum EffectType
{
    /// <summary>Code 0: no effect.</summary>
    None = 0,
    Static,
    Move,
    Wipe,
    Blind,
    Curtain,
    Zoom,
    Rotate,
    BgFlash,
    TextFlash,
    Effect3D,
    /// <summary>A code outside the effect table.</summary>
    Unknown,

    SingleLine = Static,
    FullFlash = BgFlash,
    EdgeFlash = TextFlash,
}
