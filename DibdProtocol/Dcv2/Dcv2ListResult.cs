namespace DibdProtocol.Dcv2;

/// <summary>The board's content list and its ETag (empty when the board sent none).</summary>
public sealed record Dcv2ListResult(string Etag, IReadOnlyList<Dcv2Item> Items);
