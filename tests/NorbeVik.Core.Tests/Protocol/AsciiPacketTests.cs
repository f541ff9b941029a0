/*
 * Checks ASCII packets of the form "![", two-digit address, command, body, "!]", with Hangul
 * bodies encoded as EUC-KR. It also checks how reply fields are picked out of noisy input, and how
 * AsciiAck classifies reply bodies for serial and network links.
 */
using System.Text;
using DibdProtocol.Codec;
using DibdProtocol.Protocol;

namespace NorbeVik.Core.Tests.Protocol;

public class AsciiPacketTests
{
    [Fact]
    public void Ascii_packet_bytes_and_reply_fields()
    {
        Assert.Equal("![03H81!]"u8.ToArray(), PacketBuilder.BuildAscii(3, "H8", "1"));
        // The raw bytes passed last go after the body, just before "!]".
        Assert.Equal([.. "![000/T0"u8, 0xAC, 0x00, .. "!]"u8], PacketBuilder.BuildAscii(0, "0", "/T0", [0xAC, 0x00]));
        // The Hangul body is written in EUC-KR, where 가 is B0 A1.
        Assert.Equal(new byte[] { 0x21, 0x5B, 0x30, 0x30, 0x33, 0x31, 0xB0, 0xA1, 0x21, 0x5D }, PacketBuilder.BuildAscii(0, "31", "가"));

        // After the two address digits come a two-character command, a one-character field and the
        // rest: "B512 34" splits as B5, 1, "2 34".
        Assert.Equal(new AsciiParsedResponse("R5", "F", ""), PacketParser.ParseAscii("![00R5F!]"u8.ToArray()));
        Assert.Equal(new AsciiParsedResponse("H8", "", ""), PacketParser.ParseAscii([0x11, .. "![00H8!]"u8]));
        Assert.Equal(new AsciiParsedResponse("B5", "1", "2 34"), PacketParser.ParseAscii("noise![00B512 34!]"u8.ToArray()));
        // Without the closing "!]" there is no reply.
        Assert.Null(PacketParser.ParseAscii("![00H8"u8.ToArray()));
    }

    [Theory]
    [InlineData("", AsciiAckKind.Success, AsciiAckKind.Unknown)]
    [InlineData("\u0011", AsciiAckKind.Ack, AsciiAckKind.Ack)]
    [InlineData("0", AsciiAckKind.Ack, AsciiAckKind.Ack)]
    [InlineData("\u0015", AsciiAckKind.Failure, AsciiAckKind.Failure)]
    [InlineData("F2", AsciiAckKind.ExplicitFailure, AsciiAckKind.ExplicitFailure)]
    [InlineData("F3", AsciiAckKind.Unsupported, AsciiAckKind.Unsupported)]
    [InlineData("F", AsciiAckKind.RejectedAuth, AsciiAckKind.RejectedAuth)]
    [InlineData("1", AsciiAckKind.Unknown, AsciiAckKind.Unknown)]
    public void Reply_bodies_are_classified(string body, AsciiAckKind serial, AsciiAckKind network)
    {
        // The empty body is the only case that differs: success on serial, unknown on network.
        Assert.Equal(serial, AsciiAck.Classify(body, out _));
        Assert.Equal(network, AsciiAck.ClassifyNetwork(body, out _));
    }
}
