/*
 * Checks that a board-function JSON write is read back by the P7 parser, that a BLE search reply
 * is parsed, and how the BLE begin command is formed.
 */
using System.Text;
using DibdProtocol.Protocol;

namespace NorbeVik.Core.Tests.Protocol;

public class CommandBodyTests
{
    [Fact]
    public void Board_function_write_is_read_back_by_the_p7_parser()
    {
        var json = JsonCommand.BuildP6Input(2, "00A1", 3, 4, 5, 6, 7, "1F");
        // The P7 result has one more field than the P6 input; it reads as 0.
        Assert.Equal(new P7Response(2, "00A1", 3, 4, 5, 6, 7, 0, "1F"), JsonCommand.ParseP7Response(json));
        // JSON without the expected fields, and a non-JSON reply such as F3, give null.
        Assert.Null(JsonCommand.ParseP7Response("{\"fn10\":1}"));
        Assert.Null(JsonCommand.ParseP7Response("F3"));
    }

    [Fact]
    public void Ble_search_reply_is_read_and_short_reply_refused()
    {
        // After "![DIBD BLE RB" come a 24-byte name padded with NUL and an 18-byte password padded
        // with spaces; the padding is trimmed and the leading "xx" skipped.
        var reply = Encoding.ASCII.GetBytes("xx![DIBD BLE RB" + "SIGN-01".PadRight(24, '\0') + "1234".PadRight(18, ' ') + "!]");
        Assert.True(BleSearchResponseParser.TryParse(reply, out var r));
        Assert.Equal(("SIGN-01", "1234", true), (r.Name, r.Password, r.IsBluetoothMode));
        // Three bytes short of the full reply is refused.
        Assert.False(BleSearchResponseParser.TryParse(reply[..^3], out _));
        Assert.Equal("![DIBD BLE BEGIN,1234!]"u8.ToArray(), BleCommandBuilder.Begin("1234"));
    }
}
