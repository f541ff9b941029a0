// Part of the stand-in board (see VirtualBoard.cs): the data side of a schedule / block transfer.
namespace DalnoDex.Stubs;

/// <summary>
/// Answers the transfer commands (display setup and stop/start, page and info messages, schedule list,
/// image / video / raw blocks) with the status reply 0x5B [status], and keeps every one in arrival order.
/// The program's transfer session holds the link for the whole send (connect … disconnect); each command
/// is acknowledged on its own.
/// </summary>
public sealed class TransferReceiver
{
    /// <summary>Commands this board takes as transfer data (HexCommand values of the program).</summary>
    public static readonly IReadOnlySet<byte> Commands = new HashSet<byte>
    {
        0x40, 0x4A, 0x4B, 0x4D, 0x90, 0x91, 0x92, 0x93, 0x95, 0x96, 0x98, 0x99, 0x9A,
    };

    private readonly object _lock = new();
    private readonly List<(byte Cmd, byte[] Data)> _received = new();

    /// <summary>Every transfer command taken, in order (refused ones included).</summary>
    public IReadOnlyList<(byte Cmd, byte[] Data)> Received { get { lock (_lock) return _received.ToList(); } }

    /// <summary>A refusal to give: the status byte for the next command <c>Cmd</c> (e.g. 0x40 = out of range).</summary>
    public (byte Cmd, byte Status)? RefuseNext { get; set; }

    /// <summary>The status reply for a transfer command, or null when <paramref name="cmd"/> is not one.</summary>
    public byte[]? TryAnswer(byte address, byte cmd, byte[] data)
    {
        if (!Commands.Contains(cmd)) return null;
        byte status = 0;
        lock (_lock)
        {
            _received.Add((cmd, data));
            if (RefuseNext is { } r && r.Cmd == cmd)
            {
                status = r.Status;
                RefuseNext = null;
            }
        }
        return DibdProtocol.Protocol.PacketBuilder.BuildHex(address, DibdProtocol.Protocol.HexCommand.StatusResponse, [status]);
    }
}
