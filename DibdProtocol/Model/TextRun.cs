using DibdProtocol.Protocol;

namespace DibdProtocol.Model;

/// <summary>
/// Text of a message. <see cref="DefaultFg"/> / <see cref="DefaultBg"/> are palette codes (0..15);
/// <see cref="CharColors"/>, when set, gives one colour code per UTF-16 unit of its own text (0..15 or 256..319).
/// </summary>
public sealed record TextRun(string? Text, NormalizedCharColors? CharColors, byte DefaultFg, byte DefaultBg);
