/*
 * Covers ReplyCollector.IsComplete, which calls a buffer whole when it holds a complete DLE frame
 * or the ASCII ![ … !] pair in that order. It also covers TransportRegistry's per-type link
 * caching, alias sharing, current type and errors for unknown types.
 */
using DibdProtocol.Transport;

namespace DibdProtocol.Tests.Transport;

public class ReplyAndRegistryTests
{
    [Theory]
    [InlineData("FE 03 00 00 01 04 FF FF", true)]  // whole DLE frame
    [InlineData("00 FE 03 00 00 01 04 FF", false)] // frame still open
    [InlineData("21 5B 30 30 4F 4B 21 5D", true)]  // ![00OK!]
    [InlineData("21 5B 30 30 4F 4B", false)]       // ![00OK
    [InlineData("21 5D 30 21 5B", false)]          // !] before ![
    public void ReplyIsWholeOnDleFrameOrAsciiTerminator(string hex, bool whole)
        => Assert.Equal(whole, ReplyCollector.IsComplete(Convert.FromHexString(hex.Replace(" ", ""))));

    [Fact]
    public async Task RegistryKeepsOneLinkPerTypeAndAliasesShareIt()
    {
        var registry = new TransportRegistry();
        // Alias enum names resolve to one cached link, so Get returns the same instance for each.
        Assert.Same(registry.Get(TransportType.Tcp), registry.Get(TransportType.TCP));
        Assert.Same(registry.Get(TransportType.DirectTcp), registry.Get(TransportType.TcpIp));
        registry.CurrentType = TransportType.Bluetooth;
        Assert.Same(registry.Get(TransportType.BLE), registry.GetCurrent());
        // BLE and the current Bluetooth type share a link that is separate from Serial's.
        Assert.NotSame(registry.Get(TransportType.Serial), registry.GetCurrent());

        Assert.False(registry.IsRegistered((TransportType)99));
        Assert.Throws<InvalidOperationException>(() => registry.Get((TransportType)99));
        // A registered UDP link that was never connected throws InvalidOperationException on send.
        await Assert.ThrowsAsync<InvalidOperationException>(() => registry.Get(TransportType.Udp).SendAsync([1]));
    }
}
