namespace DibdProtocol.Protocol;

/// <summary>
/// Board-function settings read by P7: <see cref="Debug"/> and <see cref="Option"/> are hex strings; the baud fields are
/// indexes 0..7 into 9600…921600; <see cref="Address"/> is the RS485 address.
/// </summary>
public sealed record P7Response(int Version, string Debug, int Fn10, int Fn4, int Baud232, int BaudTtl, int Baud485, int Address, string Option);
