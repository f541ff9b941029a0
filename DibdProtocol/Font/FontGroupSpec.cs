namespace DibdProtocol.Font;

/// <summary>One of the board's font groups as uploaded: whether it is used, and its ENG / KOR / USER slots (null = slot not sent).</summary>
public sealed record FontGroupSpec(bool Enabled, FontSlotSpec? Eng, FontSlotSpec? Kor, FontSlotSpec? User);
