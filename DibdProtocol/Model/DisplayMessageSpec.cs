namespace DibdProtocol.Model;

/// <summary>One section's display message: the 16-byte HEX header, the text with its colours, and the font group.</summary>
public sealed record DisplayMessageSpec(DisplayMessageHeader Header, TextRun Run, FontGroup FontGroup);
