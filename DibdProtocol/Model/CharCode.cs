namespace DibdProtocol.Model;

/// <summary>Text encoding of a HEX display message (header byte 4).</summary>
public enum CharCode : byte
{
    EucKr = 0,
    Utf16Be = 1,
    Utf8 = 2,
    Utf8Unicode = 3,
}
