namespace DibdProtocol.Model;

/// <summary>One of the 16 editor text colours: display name and "#RRGGBB".</summary>
public sealed record ColorInfo(string Name, string HexRgb);
