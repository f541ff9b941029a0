namespace DibdProtocol.Dcv2;

/// <summary>One file to store: display name, MIME type (null = let the board judge), file name and the unchanged bytes.</summary>
public sealed record Dcv2UploadRequest(string Name, string? Mime, string FileName, byte[] Content);
