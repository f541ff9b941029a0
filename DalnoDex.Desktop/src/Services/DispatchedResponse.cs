using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// A carrier for a received DIBD response. Holds exactly one of <see cref="CategoryResponse"/>
/// or <see cref="LegacyResponse"/>, selected by <see cref="Protocol"/>, so a caller can route
/// the payload to whichever helper understands it without re-parsing or re-guessing.
/// </summary>
public sealed record DispatchedResponse(
    DispatchProtocol                     Protocol,
    AsciiCategoryResult?                 CategoryResponse = null,
    AsciiParsedResponse? LegacyResponse   = null)
{
    /// <summary>
    /// Whether this response represents a successful reply, regardless of whether it came from
    /// the Category or Legacy protocol. For the Category protocol, a missing response or one
    /// reported as unsupported counts as failure. For the Legacy protocol, only result "0" counts as success.
    /// </summary>
    public bool IsSuccess =>
        Protocol switch
        {
            DispatchProtocol.Category => CategoryResponse is not null
                                         && !MessageService.IsCategoryUnsupported(CategoryResponse),
            DispatchProtocol.Legacy   => LegacyResponse?.Result == "0",
            _                         => false,
        };

    /// <summary>
    /// The response payload with the framing already stripped off, in a protocol-appropriate
    /// shape: for Category that's the parsed result and data folded together; for Legacy
    /// it's the result code and data joined plainly. Empty when no response was received.
    /// </summary>
    public string Payload =>
        Protocol switch
        {
            DispatchProtocol.Category => CategoryResponse is not null
                                         ? CategoryResponse.Parsed.Result + CategoryResponse.Parsed.Data
                                         : string.Empty,
            DispatchProtocol.Legacy   => LegacyResponse is not null
                                         ? LegacyResponse.Result + LegacyResponse.Data
                                         : string.Empty,
            _                         => string.Empty,
        };
}
