using DibdProtocol.Codec;

namespace DibdProtocol.Protocol;

/// <summary>Builds wire frames. Other members live in other files of this partial class.</summary>
public static partial class PacketBuilder
{
    /// <summary>The full DLE-framed HEX frame for <paramref name="cmd"/> (see <see cref="DleFramer"/>).</summary>
    public static byte[] BuildHex(byte address, HexCommand cmd, byte[] data) =>
        DleFramer.Frame(address, (byte)cmd, data ?? []);
}
