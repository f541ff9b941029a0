namespace DibdProtocol.Protocol;

/// <summary>The module's settings from a SEARCH reply. <see cref="Mode"/> is an ASCII letter: <c>B</c> Bluetooth, <c>W</c> WiFi.</summary>
public sealed record BleSearchResult(byte Mode, string Name, string Password)
{
    public bool IsBluetoothMode => Mode == (byte)'B';
}
