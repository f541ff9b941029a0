using DibdProtocol.Model;
using DibdProtocol.Protocol;
using NorbeVik.Core;

namespace NorbeVik.Core.Tests.Protocol;

public class HexFrameTests
{
    internal static DisplayMessageSpec Spec(NormalizedCharColors? colors, string text = "가A/b") => new(
        new DisplayMessageHeader(3, 1, 20, 1, CharCode.EucKr, 3, 6, 0, 2, 30, 4, 2, 1, 10, 4, 7),
        new TextRun(text, colors, 2, 5), FontGroup.Group2);

    [Fact]
    public void Display_message_frame_parses_back_and_is_applied_by_the_virtual_controller()
    {
        var spec = Spec(new NormalizedCharColors("가A/b", [1, 1, 0x105, 7]));
        byte[] frame = PacketBuilder.BuildHex(4, HexCommand.DisplayMessage, MessagePayloadBuilder.Build(spec));

        var parsed = PacketParser.ParseHex(frame);
        Assert.NotNull(parsed);
        Assert.Equal((4, HexCommand.DisplayMessage), (parsed.Address, parsed.Cmd));
        Assert.True(PacketParser.TryParseDisplayMessagePayload(parsed.Data, out var back, out _));
        Assert.Equal(spec.Header, back.Header);
        Assert.Equal([1, 1, 0x105, 7], back.Run.CharColors!.Value.Colors);

        var vc = new VirtualControllerCore();
        Assert.Equal(ApplyStatus.Ok, vc.ApplyHexFrame(frame).Status);
        Assert.Equal("가A/b", vc.GetSection(1).Run.Text);
    }

    [Fact]
    public void Truncated_or_corrupted_frames_are_rejected()
    {
        byte[] frame = PacketBuilder.BuildHex(0, HexCommand.Echo, "0123456789"u8.ToArray());
        byte[] badSum = (byte[])frame.Clone();
        badSum[6] ^= 0x01;

        Assert.Null(PacketParser.ParseHex(frame[..^1]));
        Assert.Null(PacketParser.ParseHex(badSum));
        Assert.Equal(ApplyStatus.MalformedFrame, new VirtualControllerCore().ApplyHexFrame(badSum).Status);
        Assert.Equal("0123456789"u8.ToArray(), PacketParser.ParseHex(frame)!.Data);
    }
}
