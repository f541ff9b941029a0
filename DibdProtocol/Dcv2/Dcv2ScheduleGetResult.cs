namespace DibdProtocol.Dcv2;

/// <summary>The board's current playback order (empty when none is active).</summary>
public sealed record Dcv2ScheduleGetResult(string? ScheduleId, IReadOnlyList<Dcv2ScheduleItem> Items);
