namespace NorbeVik.Core.Rendering;

/// <summary>
/// Rgb332 is nullable, and nothing here ties whether it is present to Error, Width or Height.
/// </summary>
public record RenderOutcome(byte[]? Rgb332, int Width, int Height, RenderError Error);

public readonly record struct Rect(int X, int Y, int W, int H);

public readonly record struct StripeMask(StripeAxis Axis, int StepPx, int RevealPx, bool Reverse = false);

/// <summary>
/// Abstract base for the sealed transform records below, so a transform can be matched by its type.
/// </summary>
public abstract record TransformMask;
public sealed record BrightnessTransform(int Step11) : TransformMask;
public sealed record MirrorTransform(MirrorAxis Axis) : TransformMask;
public sealed record RotateTransform(float LeftAngleRad, float RightAngleRad, bool Split) : TransformMask;
/// <summary>
/// Record equality compares ColumnRemap by reference, so two transforms whose arrays hold the same
/// values are still not equal.
/// </summary>
public sealed record Skew3DTransform(int SweepOffset, float[] ColumnRemap) : TransformMask;
