namespace DibdProtocol.Dcv2;

/// <summary>The whole playback order (manifest v2); it replaces the board's order.</summary>
public sealed record Dcv2ScheduleRequest(IReadOnlyList<Dcv2ScheduleItem> Items);
