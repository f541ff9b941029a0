/*
 * Tests the V2 binary framing: a frame round-trips, and a corrupted or truncated frame is
 * rejected. Also checks that H2Validator accepts the board's signal strings and rejects broken
 * ones with a warning.
 */
using DibdProtocol.Protocol;

namespace NorbeVik.Core.Tests.Protocol;

public class DibdNetV2AndH2Tests
{
    [Fact]
    public void V2_frame_round_trips_and_any_corruption_is_rejected()
    {
        byte[] frame = DibdNetV2Framer.Frame(DibdNetV2Command.READ_REQ, 7, [(byte)DibdNetV2FieldId.Fid_IP]);
        // Starts DB 02, then the sequence 7, then 1, 0 and the Fid_IP byte 0x20; the last two
        // bytes are left out here.
        Assert.Equal(new byte[] { 0xDB, 0x02, 7, 1, 0, 0x20 }, frame[..^2]);
        Assert.True(DibdNetV2Framer.TryDeframe(frame, out var cmd, out byte seq, out byte[] payload));
        Assert.Equal((DibdNetV2Command.READ_REQ, (byte)7), (cmd, seq));
        Assert.Equal([0x20], payload);

        for (int i = 0; i < frame.Length; i++)
        {
            byte[] bad = (byte[])frame.Clone();
            // Bit 0x40 is flipped at each position in turn, trailing bytes included; every such
            // frame must be refused.
            bad[i] ^= 0x40;
            Assert.False(DibdNetV2Framer.TryDeframe(bad, out _, out _, out _));
        }
        Assert.False(DibdNetV2Framer.TryDeframe(frame[..^1], out _, out _, out _));
    }

    [Theory]
    [InlineData("S08D1T1C0I0W128P0_i64a64")]
    [InlineData("S02D2T1C0I0W128P0_e_8g8X4_a_8c8X4")]
    [InlineData("S01D4T0C0I0W64P7_ab8cd8X2")]
    [InlineData("S02D2T0C0I0W64P0_ac_4eg4X4")]
    public void Board_signal_strings_are_accepted(string signal)
    {
        // Accepted with no warning; Scan is the two digits after S.
        Assert.Equal((true, null), H2PatternValidator.Validate(signal));
        Assert.True(H2PatternValidator.TryParseHeader(signal, out var h));
        Assert.Equal(signal[1..3], h.Scan.ToString("D2"));
    }

    [Theory]
    [InlineData("S08D1T1C0I0W128P0_i64a32")]
    [InlineData("S08D1T1C0I0W32P0_16a16")]
    [InlineData("S08D1T1C0I0W32P0_a16X")]
    [InlineData("S07D1T1C0I0W16P0_a16")]
    [InlineData("S08D1T1C0W16P0_a16")]
    [InlineData("S08D1T1C0I0W16P0")]
    public void Broken_signal_strings_are_rejected_with_a_warning(string signal)
    {
        var (ok, warning) = H2PatternValidator.Validate(signal);
        Assert.False(ok);
        Assert.False(string.IsNullOrEmpty(warning));
    }
}
