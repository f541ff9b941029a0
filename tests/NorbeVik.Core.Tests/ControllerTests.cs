/*
 * Drives VirtualControllerCore and the packet codec. A HEX display-message frame is applied and
 * stored by section, while bad frames are rejected with a status and leave state untouched.
 * Payloads must round-trip text, colours and font group in each encoding, and a single corrupted
 * field must give its own ParseError. ParseHex splits or rejects frames, and StatusFormatter maps
 * results to status lines.
 */
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using NorbeVik.Core.Rendering;

namespace NorbeVik.Core.Tests;

public class ControllerTests
{
    /// <summary>
    /// Every frame here is built for address 3.
    /// </summary>
    private static byte[] Frame(HexCommand cmd, byte[] payload) => PacketBuilder.BuildHex(3, cmd, payload);

    [Fact]
    public void ApplyHexFrame_stores_the_section_and_rejects_bad_frames_without_changing_state()
    {
        var core = new VirtualControllerCore();
        // Per-character colours for the two characters; 0x105 on the syllable does not fit in one
        // byte.
        var spec = Fx.Spec("A가", section: 1, colors: new NormalizedCharColors("A가", [1, 0x105]));
        Assert.Equal(ApplyStatus.Ok, core.ApplyHexFrame(Frame(HexCommand.DisplayMessage, MessagePayloadBuilder.Build(spec))).Status);

        var stored = core.GetSection(1);
        Assert.Equal(spec.Header, stored.Header);
        Assert.Equal("A가", stored.Run.Text);
        Assert.Equal([1, 0x105], stored.Run.CharColors!.Value.Colors);
        // Only section 1 was written, so section 0 is null.
        Assert.Null(core.GetSection(0));

        var good = Frame(HexCommand.DisplayMessage, MessagePayloadBuilder.Build(Fx.Spec("B", section: 1)));
        var badChecksum = (byte[])good.Clone();
        // Flipping the low bit of the byte third from the end breaks the checksum while the frame
        // length stays the same.
        badChecksum[^3] ^= 0x01;
        // A bad checksum and a cut-off frame are MalformedFrame, an Echo frame is a valid frame
        // with an unsupported command, and a five-byte payload is TooShort.
        var results = new[]
        {
            core.ApplyHexFrame(badChecksum),
            core.ApplyHexFrame(good[..^1]),
            core.ApplyHexFrame(Frame(HexCommand.Echo, "0123456789"u8.ToArray())),
            core.ApplyHexFrame(Frame(HexCommand.DisplayMessage, new byte[5])),
        };
        Assert.Equal([ApplyStatus.MalformedFrame, ApplyStatus.MalformedFrame, ApplyStatus.UnsupportedOpcode, ApplyStatus.MalformedPayload],
            results.Select(r => r.Status));
        // The detail gives the rejected command byte in hex.
        Assert.Equal("0x6A", results[2].Detail);
        Assert.Equal(ParseError.TooShort, results[3].ParseError);

        var snap = core.Snapshot();
        // None of the rejected frames changed anything: only section 1 exists, it still holds
        // "A가", and there are no pages.
        Assert.Equal([(byte)1], snap.Sections.Keys);
        Assert.Equal("A가", snap.Sections[1].Run.Text);
        Assert.Empty(snap.Pages);
    }

    [Theory]
    [InlineData(CharCode.EucKr)]
    [InlineData(CharCode.Utf16Be)]
    [InlineData(CharCode.Utf8)]
    public void Payload_round_trips_text_colours_and_font_group_in_each_encoding(CharCode code)
    {
        var spec = Fx.Spec("가A각 z", fg: 7, group: FontGroup.Group2, code: code,
            colors: new NormalizedCharColors("가A각 z", [1, 1, 0x13F, 2, 2]));
        var payload = MessagePayloadBuilder.Build(spec);
        // Offset 8 holds the font group (2 here) and offset 16 holds the foreground colour (7
        // here).
        Assert.Equal(2, payload[8]);
        Assert.Equal(0x07, payload[16]);

        Assert.True(PacketParser.TryParseDisplayMessagePayload(payload, out var back, out var err));
        Assert.Equal(ParseError.None, err);
        Assert.Equal(FontGroup.Group2, back.FontGroup);
        Assert.Equal(code, back.Header.CharCode);
        Assert.Equal("가A각 z", back.Run.Text);
        // 0x13F, a colour wider than one byte, survives parsing in every encoding.
        Assert.Equal([1, 1, 0x13F, 2, 2], back.Run.CharColors!.Value.Colors);

        // Without per-character colours the text goes bare, as the program's hand-built payloads do.
        var plain = MessagePayloadBuilder.Build(Fx.Spec("AB", code: code));
        Assert.True(PacketParser.TryParseDisplayMessagePayload(plain, out var plainBack, out _));
        Assert.Null(plainBack.Run.CharColors);
        Assert.Equal("AB", plainBack.Run.Text);
    }

    [Theory]
    [InlineData(1, 4, ParseError.BadSection)]
    [InlineData(4, 9, ParseError.BadCharCode)]
    [InlineData(8, 4, ParseError.BadFontGroup)]
    [InlineData(17, 0x1B, ParseError.BadText)] // colour mark without its three hex digits
    [InlineData(18, 0xFF, ParseError.BadText)] // not UTF-8
    public void Payload_with_a_bad_field_is_rejected(int index, byte value, ParseError expected)
    {
        var payload = MessagePayloadBuilder.Build(Fx.Spec("AB", code: CharCode.Utf8));
        // Each case overwrites one byte of an otherwise valid UTF-8 payload: the section at 1, the
        // char code at 4, the font group at 8, and the text at 17 and 18.
        payload[index] = value;
        Assert.False(PacketParser.TryParseDisplayMessagePayload(payload, out _, out var err));
        Assert.Equal(expected, err);
    }

    [Fact]
    public void ParseHex_returns_the_frame_parts_or_null()
    {
        var parsed = PacketParser.ParseHex(PacketBuilder.BuildHex(5, HexCommand.ConnectTest, [0xFE, 0x10, 0xFF]));
        Assert.Equal(new byte[] { 0xFE, 0x10, 0xFF }, parsed!.Data);
        // Built with ConnectTest, the frame parses back as Echo with address 5, so the two names
        // share one command value.
        Assert.Equal((5, HexCommand.Echo), (parsed.Address, parsed.Cmd));
        // A four-byte buffer is not a valid frame, so ParseHex gives null.
        Assert.Null(PacketParser.ParseHex([0xFE, 0x01, 0xFF, 0xFF]));
    }

    [Fact]
    public void StatusFormatter_turns_results_into_status_lines()
    {
        // Ok becomes "Applied". An unsupported command becomes Warn with the opcode in
        // parentheses, and a malformed payload joins its status and ParseError with a space. A
        // section render warning is prefixed with "Section n:".
        Assert.Equal(new StatusFormatter.Status(StatusFormatter.StatusKind.Ok, "Applied"), StatusFormatter.Apply(ApplyResult.Ok()));
        Assert.Equal(new StatusFormatter.Status(StatusFormatter.StatusKind.Warn, "UnsupportedOpcode (0x6A)"), StatusFormatter.Apply(ApplyResult.Unsupported(0x6A)));
        Assert.Equal("MalformedPayload BadText", StatusFormatter.Apply(ApplyResult.MalformedPayload(ParseError.BadText)).Text);
        Assert.Equal(StatusFormatter.StatusKind.Warn, StatusFormatter.Render(RenderError.UnsupportedFontGroup).Kind);
        Assert.Equal("Section 2: FontTooTall", StatusFormatter.RenderSectionWarn(2, RenderError.FontTooTall).Text);
    }
}
