namespace DibdProtocol.Protocol;

/// <summary>
/// Head of a display-signal (H2) string <c>S{scan:2}D{dataLines}T{decoder}C{colorOrder}I{driverIc}W{pixelsPerLine}P{moduleType}</c>.
/// </summary>
public readonly record struct H2Header(int Scan, int DataLines, int Decoder, int ColorOrder, int DriverIc, int PixelsPerLine, int ModuleType);
