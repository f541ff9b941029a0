namespace DibdProtocol.Codec;

/// <summary>What an ASCII write reply says. Two caller generations name success and failure differently.</summary>
public enum AsciiAckKind
{
    /// <summary>No recognised answer: no reply, an echo, or a body that is data.</summary>
    Unknown = 0,
    Success = 1,
    Ack = Success,
    /// <summary>Explicit failure: <c>F1</c>, <c>F2</c>, … or NAK.</summary>
    Failure = 2,
    ExplicitFailure = Failure,
    /// <summary>A bare <c>F</c>: the board refused the key or password (<c>![00R5F!]</c>).</summary>
    RejectedAuth = 3,
    /// <summary><c>F3</c>: the board does not know the command.</summary>
    Unsupported = 4,
}
