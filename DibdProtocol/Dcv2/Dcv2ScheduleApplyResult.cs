namespace DibdProtocol.Dcv2;

/// <summary>Answer to a schedule post: the board's schedule id and how many entries now rotate.</summary>
public sealed record Dcv2ScheduleApplyResult(string ScheduleId, int Applied);
