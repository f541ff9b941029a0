namespace DibdProtocol.Dcv2;

/// <summary>
/// Reads the chroma subsampling of a JPEG or of an MJPEG (JPEG frames back to back) from its markers.
/// The board decodes 4:2:0 only.
/// </summary>
public static class Dcv2MjpegCheck
{
    public enum Chroma
    {
        Unknown,
        Gray,
        Yuv420,
        Yuv422,
        Yuv444,
        Yuv440,
    }

    /// <summary>
    /// Walks the frames in <paramref name="data"/> (SOI … SOF … SOS, entropy data, … EOI) and returns the first frame's
    /// subsampling. <paramref name="changeFrame"/> is the 0-based index of the first later frame whose subsampling differs
    /// (0 = none). A frame counts once its SOF header is complete, so a frame cut off later (a partial read) still counts;
    /// one cut off before its SOF is ignored. No frame: <see cref="Chroma.Unknown"/>.
    /// </summary>
    public static Chroma Inspect(ReadOnlySpan<byte> data, out int changeFrame)
    {
        changeFrame = 0;
        var first = Chroma.Unknown;
        int frame = 0, pos = 0;
        while (pos < data.Length)
        {
            if (!TryNextFrame(data, ref pos, out var chroma)) continue; // no SOF in it: not a frame to judge
            if (frame == 0) first = chroma;
            else if (chroma != first) { changeFrame = frame; break; }
            frame++;
        }
        return first;
    }

    // Finds the next SOI from pos, reads the frame's SOF and moves pos past its EOI (or to the end of data); pos always advances.
    private static bool TryNextFrame(ReadOnlySpan<byte> d, ref int pos, out Chroma chroma)
    {
        chroma = Chroma.Unknown;
        int soi = d[pos..].IndexOf([(byte)0xFF, (byte)0xD8]);
        if (soi < 0) { pos = d.Length; return false; }
        int p = pos + soi + 2;
        bool seenSof = false;
        while (p + 1 < d.Length)
        {
            if (d[p] != 0xFF) { p++; continue; }        // stray byte between segments: resync on the next 0xFF
            byte m = d[p + 1];
            if (m == 0xFF) { p++; continue; }           // fill byte
            if (m == 0xD9) { pos = p + 2; return seenSof; }
            if (m == 0x01 || m is >= 0xD0 and <= 0xD7) { p += 2; continue; }
            if (p + 3 >= d.Length) break;
            int len = (d[p + 2] << 8) | d[p + 3];
            int seg = p + 4, end = p + 2 + len;
            if (len < 2 || end > d.Length) break;
            if (IsSof(m))
            {
                chroma = Classify(d[seg..end]);
                seenSof = true;
            }
            p = end;
            if (m == 0xDA) p = SkipEntropy(d, p);
        }
        pos = d.Length;
        return seenSof;
    }

    // SOF0..SOF15 except DHT (C4), JPG (C8) and DAC (CC).
    private static bool IsSof(byte m) => m is >= 0xC0 and <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC;

    // Entropy-coded data ends at the first marker that is neither a stuffed 00 nor a restart marker.
    private static int SkipEntropy(ReadOnlySpan<byte> d, int p)
    {
        for (; p + 1 < d.Length; p++)
        {
            if (d[p] != 0xFF) continue;
            byte n = d[p + 1];
            if (n == 0x00 || n is >= 0xD0 and <= 0xD7 || n == 0xFF) continue;
            return p;
        }
        return d.Length;
    }

    // SOF body: P, Y(2), X(2), Nf, then Nf × (id, H<<4|V, Tq).
    private static Chroma Classify(ReadOnlySpan<byte> sof)
    {
        if (sof.Length < 6) return Chroma.Unknown;
        int nf = sof[5];
        if (sof.Length < 6 + nf * 3) return Chroma.Unknown;
        if (nf == 1) return Chroma.Gray;
        if (nf != 3) return Chroma.Unknown;
        int yh = sof[7] >> 4, yv = sof[7] & 0x0F;
        int ch = sof[10] >> 4, cv = sof[10] & 0x0F;
        if (sof[13] != sof[10] || ch == 0 || cv == 0 || yh % ch != 0 || yv % cv != 0) return Chroma.Unknown;
        return (yh / ch, yv / cv) switch
        {
            (2, 2) => Chroma.Yuv420,
            (2, 1) => Chroma.Yuv422,
            (1, 1) => Chroma.Yuv444,
            (1, 2) => Chroma.Yuv440,
            _ => Chroma.Unknown,
        };
    }
}
