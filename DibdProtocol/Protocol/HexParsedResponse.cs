namespace DibdProtocol.Protocol;

/// <summary>One deframed HEX frame: RS485 address, command and data bytes.</summary>
public sealed record HexParsedResponse(byte Address, HexCommand Cmd, byte[] Data);
