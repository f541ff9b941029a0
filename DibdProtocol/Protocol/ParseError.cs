namespace DibdProtocol.Protocol;

/// <summary>Why a HEX payload was rejected.</summary>
public enum ParseError
{
    None = 0,
    /// <summary>Shorter than the 16 header bytes and the colour byte.</summary>
    TooShort,
    /// <summary>Section byte above 3.</summary>
    BadSection,
    /// <summary>Text-encoding byte (header byte 4) is not 0..3.</summary>
    BadCharCode,
    /// <summary>Font-group byte (header byte 8) is not 0..3.</summary>
    BadFontGroup,
    /// <summary>Text bytes are not valid in the header's encoding, or a colour mark is broken.</summary>
    BadText,
}
