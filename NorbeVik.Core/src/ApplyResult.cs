namespace NorbeVik.Core;

using DibdProtocol.Protocol;

/// <summary>Outcome of ingesting a single logical host→controller message into <see cref="VirtualControllerCore"/>.</summary>
public enum ApplyStatus
{
    /// <summary>Logical message accepted and applied (device state updated).</summary>
    Ok,
    /// <summary><see cref="DibdProtocol.Codec.DleFramer"/> / inner <c>FF FF</c> validation failed; device state unchanged.</summary>
    MalformedFrame,
    /// <summary>Controller {@code MAIN.EXE} opcode not implemented; device state unchanged.</summary>
    UnsupportedOpcode,
    /// <summary>Opcode recognized but payload failed strict validation; device state unchanged.</summary>
    MalformedPayload,
}

/// <summary>
/// Structured result for <see cref="VirtualControllerCore.ApplyHexFrame"/> and <see cref="VirtualControllerCore.ApplyHexParsed"/>
/// (non-throwing path for untrusted replay bytes).
/// </summary>
public record ApplyResult(ApplyStatus Status, ParseError ParseError = default, string? Detail = null)
{
    public static ApplyResult Ok() => new(ApplyStatus.Ok);

    /// <summary>
    /// Detail stays null when the caller gives no reason.
    /// </summary>
    public static ApplyResult MalformedFrame(string? detail = null) => new(ApplyStatus.MalformedFrame, Detail: detail);

    /// <summary>
    /// Detail holds the opcode as two uppercase hex digits, so cmd 10 gives "0x0A".
    /// </summary>
    public static ApplyResult Unsupported(byte cmd) =>
        new(ApplyStatus.UnsupportedOpcode, Detail: $"0x{cmd:X2}");

    /// <summary>
    /// Only this factory sets ParseError. Every other status leaves it at its default, so read it
    /// only when Status is MalformedPayload.
    /// </summary>
    public static ApplyResult MalformedPayload(ParseError err) => new(ApplyStatus.MalformedPayload, err);
}
