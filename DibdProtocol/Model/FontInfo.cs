namespace DibdProtocol.Model;

/// <summary>One editor font size: glyph height in pixels and the header font-size code (byte 5) that selects it.</summary>
public sealed record FontInfo(int Height, byte OpCode);
