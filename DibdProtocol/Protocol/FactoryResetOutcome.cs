namespace DibdProtocol.Protocol;

/// <summary>Result of a factory reset (and of other writes that may reboot the board).</summary>
public enum FactoryResetOutcome
{
    /// <summary>The board accepted; a reboot follows.</summary>
    Ok,
    /// <summary>The command reached the wire but no reply came.</summary>
    SentNoResponse,
    /// <summary>The board refused (e.g. flash save failed).</summary>
    Rejected,
    /// <summary>The link failed before the command was sent.</summary>
    SendFailed,
    /// <summary>The firmware does not support this reset level.</summary>
    Unsupported,
    /// <summary>RS485 address outside the ASCII range 0..15.</summary>
    AddressInvalid,
    /// <summary>Newer callers' name for <see cref="SentNoResponse"/>.</summary>
    SentUnconfirmed = SentNoResponse,
}
