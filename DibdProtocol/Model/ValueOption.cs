namespace DibdProtocol.Model;

/// <summary>A choice of a combo box: the label shown and the value sent to the board.</summary>
public sealed record ValueOption(string Label, int ProtocolValue);
