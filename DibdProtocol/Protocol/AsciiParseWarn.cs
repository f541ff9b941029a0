namespace DibdProtocol.Protocol;

/// <summary>Non-fatal findings of <see cref="AttributeCodeParser.TryParse"/>.</summary>
[Flags]
public enum AsciiParseWarn
{
    None = 0,
    /// <summary>
    /// A header byte could not be read from the packet: an attribute was absent (its default was used), or <c>/P</c> page 0,
    /// which cannot tell a realtime message from page 1 (the caller restores the message type from the outer packet).
    /// </summary>
    HexCellMissing = 1,
}
