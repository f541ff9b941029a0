/*
 * Classifies an acknowledgement body with the network parser for network transports and the plain
 * parser otherwise.
 */
using DibdProtocol.Codec;

namespace DalnoDex.Desktop.Services;

public static class AsciiAck11a
{
    public static AsciiAckKind Classify(AsciiCategoryResult result, string body)
    {
        if (!result.IsNetworkTransport)
            return AsciiAck.Classify(body, out _);
        return AsciiAck.ClassifyNetwork(body, out _);
    }
}
