namespace DibdProtocol.Dcv2.Tests;

/// <summary>Minimal JPEG marker sequences: SOI, APP0, SOF0, SOS, entropy bytes with a stuffed 00 and a restart, EOI.</summary>
internal static class TestJpeg
{
    /// <param name="y">Luma sampling factors H&lt;&lt;4|V (chroma is 1×1): 0x22 = 4:2:0, 0x21 = 4:2:2, 0x11 = 4:4:4.</param>
    public static byte[] Frame(byte y, int components = 3)
    {
        // APP0 has a length of 4, which covers its two length bytes and two payload bytes.
        var b = new List<byte> { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x4A, 0x46 };
        // The SOF length is 8 + 3·components, so 17 for three components and 11 for gray. The
        // frame is 8-bit and 16×16.
        b.AddRange([0xFF, 0xC0, 0x00, (byte)(8 + 3 * components), 8, 0, 16, 0, 16, (byte)components]);
        // Only component 1 carries y. The other components are 1×1 with table 0.
        for (int c = 0; c < components; c++) b.AddRange([(byte)(c + 1), c == 0 ? y : (byte)0x11, 0]);
        b.AddRange([0xFF, 0xDA, 0x00, 0x08, 1, 1, 0x00, 0, 0x3F, 0]);
        // The FF 00 and FF D0 pairs sit before EOI, and a scanner must not take them as markers.
        b.AddRange([0x12, 0xFF, 0x00, 0x34, 0xFF, 0xD0, 0x56, 0xFF, 0xD9]);
        return [.. b];
    }

    public static byte[] Concat(params byte[][] frames) => [.. frames.SelectMany(f => f)];
}
