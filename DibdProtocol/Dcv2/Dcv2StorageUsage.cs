namespace DibdProtocol.Dcv2;

/// <summary>Size of one store in KiB.</summary>
public sealed record Dcv2StorageUsage(long TotalKb, long UsedKb, long FreeKb);
