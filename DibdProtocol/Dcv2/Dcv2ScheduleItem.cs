namespace DibdProtocol.Dcv2;

/// <summary>One playback entry: content id and display time in milliseconds.</summary>
public sealed record Dcv2ScheduleItem(string Id, int DurationMs);
