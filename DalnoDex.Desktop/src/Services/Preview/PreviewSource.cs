namespace DalnoDex.Desktop.Services.Preview;

/// <summary>
/// Preview 입력 출처:
/// HexGrid = DisplayMessageSpec 직접 빌드, AsciiPacket = 32자(또는 30자 wrapless) 5bit 언팩.
/// </summary>
public enum PreviewSource
{
    /// <summary>
    /// Declaration order sets the values: HexGrid is 0, AsciiPacket 1.
    /// </summary>
    HexGrid,
    AsciiPacket
}
