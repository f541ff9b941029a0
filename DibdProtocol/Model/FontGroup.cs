namespace DibdProtocol.Model;

/// <summary>Font group of a message (ASCII <c>/T</c> 0..3). Three spellings come from three caller generations.</summary>
public enum FontGroup : byte
{
    Group0 = 0,
    Group1 = 1,
    Group2 = 2,
    Group3 = 3,

    Normal = Group0,
    Bold = Group1,
    Italic = Group2,
    BoldItalic = Group3,

    // The simulator maps its UI index 1→GroupB, 2→GroupA, 3→GroupC; these values keep that index equal to the group number.
    GroupB = Group1,
    GroupA = Group2,
    GroupC = Group3,
}
