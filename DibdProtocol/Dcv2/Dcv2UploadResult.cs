namespace DibdProtocol.Dcv2;

/// <summary>A stored file: its board id, SHA-256 (lower-case hex) and size; <see cref="Skipped"/> when a copy was already there.</summary>
public sealed record Dcv2UploadResult(string Id, string Sha256, long Size, bool Skipped = false);
