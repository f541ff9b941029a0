/*
 * Rendering enums: an error code where zero means none, mirror axes, and stripe axes.
 */
namespace NorbeVik.Core.Rendering;

public enum RenderError
{
    None = 0,
    UnsupportedFontGroup = 1,
    InvalidCanvasSize = 2,
    FontTooTall = 3,
}

public enum MirrorAxis
{
    None = 0,
    Horizontal = 1,
    Vertical = 2,
}

public enum StripeAxis
{
    Horizontal = 0,
    Vertical = 1,
}
