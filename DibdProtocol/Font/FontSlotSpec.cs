namespace DibdProtocol.Font;

/// <summary>A font slot as uploaded: the slot's type option, glyph size, and the byte count of its extracted data.</summary>
public sealed record FontSlotSpec(int TypeIndex, int Width, int Height, int DataLength);
