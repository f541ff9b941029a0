namespace DibdProtocol.Dcv2;

/// <summary>One stored content file; <see cref="Id"/> is the board's own id.</summary>
public sealed record Dcv2Item(string Id, string Name, string? Mime = null, long Size = 0);
