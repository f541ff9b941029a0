namespace DibdProtocol.Protocol;

/// <summary>Per-character colours: <c>Colors[i]</c> is the colour code (0..15, or 256..319 for the 64-colour palette) of UTF-16 unit i of <see cref="Text"/>.</summary>
public readonly record struct NormalizedCharColors(string Text, int[] Colors);
