namespace DibdProtocol.Protocol;

/// <summary>
/// One ASCII reply <c>![AA TT R data!]</c>: <see cref="MsgType"/> = the two characters TT, <see cref="Result"/> = the first
/// body character (empty when the body is empty), <see cref="Data"/> = the rest of the body.
/// </summary>
public sealed record AsciiParsedResponse(string MsgType, string Result, string Data);
