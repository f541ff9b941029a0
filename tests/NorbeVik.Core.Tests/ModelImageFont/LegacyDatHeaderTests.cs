/*
 * Verifies the 288-byte legacy .dat header that LegacyDatHeader builds. The tests read back the
 * fields at fixed offsets, check the XOR byte and check the block rectangles. They also build a
 * two-section split file and reassemble the picture by following the same offsets a reader would.
 * Sizes and block lists the header cannot hold must throw. U16 and Lrc read fields and the check
 * byte the same way a reader does.
 */
using System.Buffers.Binary;
using DibdProtocol.Image;
using DibdProtocol.Protocol;

namespace NorbeVik.Core.Tests.ModelImageFont;

public class LegacyDatHeaderTests
{
    /// <summary>
    /// Reads a little-endian 16-bit field at the given byte offset.
    /// </summary>
    private static int U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));

    /// <summary>
    /// XOR of every byte from 4 up to length, skipping bytes 0 to 3, where byte 2 stores this
    /// value.
    /// </summary>
    private static byte Lrc(byte[] b, int length)
    {
        byte x = 0;
        for (int i = 4; i < length; i++) x ^= b[i];
        return x;
    }

    [Fact]
    public void Build_WritesTheFieldsTheReadersTake()
    {
        var h = LegacyDatHeader.Build(96, 32, 16, 4, TextImageColorFormat.RGB565);
        Assert.Equal(288, h.Length);
        Assert.Equal((0x01, 0xFD), (h[0], h[1]));
        // Width is at 4 and height at 6, the third and fourth arguments are at 8 and 9, and RGB565
        // is stored as 1 at byte 12.
        Assert.Equal((96, 32, 16, 4, 1), (U16(h, 4), U16(h, 6), (int)h[8], (int)h[9], (int)h[12]));
        Assert.Equal(Lrc(h, 288), h[2]);

        // Each block rectangle takes 12 bytes from offset 214 (x, y, width, height as u16). Bytes
        // 45 and 46 hold the canvas in 16-px units: 64/16 = 4 and 32/16 = 2.
        var blocks = LegacyDatHeader.Build(64, 32, 3, 1, 2, 1, [(0, 0, 48, 32), (48, 0, 16, 32)], TextImageColorFormat.Palette256x3Plane);
        Assert.Equal((2, 1, 2, 4, 2), (blocks[41], blocks[42], blocks[43], blocks[45], blocks[46]));
        Assert.Equal((0, 0, 48, 32), (U16(blocks, 214), U16(blocks, 216), U16(blocks, 218), U16(blocks, 220)));
        Assert.Equal((48, 0, 16, 32), (U16(blocks, 226), U16(blocks, 228), U16(blocks, 230), U16(blocks, 232)));
        // One body for the whole canvas: not a two-section file, even with its pixels behind it.
        Assert.False(LegacyDatHeader.IsTwoSectionSplitDat([.. blocks, .. new byte[64 * 32]]));
    }

    /// <summary>Section 1 + main + section 2 + split, read back with the program's split reader rules, gives the picture back.</summary>
    [Fact]
    public void SplitDat_ReadsBackAsTheOriginalPicture()
    {
        // A 64×32 picture cut into a 48-px main part and a 16-px strip on the right.
        const int w = 64, h = 32, splitW = 16, mainW = w - splitW;
        // i*7 gives neighbouring pixels different values, so a misplaced copy changes the result.
        var picture = Enumerable.Range(0, w * h).Select(i => (byte)(i * 7)).ToArray();
        // Takes columns x0 to x0+cw-1 from every row and stores them row after row.
        byte[] Cut(int x0, int cw) => Enumerable.Range(0, h).SelectMany(y => picture.Skip(y * w + x0).Take(cw)).ToArray();
        var main = Cut(0, mainW);
        var split = Cut(mainW, splitW);
        var dat = LegacyDatHeader.BuildSplitSection1(mainW, h, 3, w / 16, h / 16, 1, 1, main.Length,
                [(0, 0, mainW, h), (mainW, 0, splitW, h)], TextImageColorFormat.Bgr233)
            .Concat(main)
            .Concat(LegacyDatHeader.BuildSplitSection2(splitW, h, 3, mainW, 0, w / 16, h / 16, 1, 1, TextImageColorFormat.Bgr233))
            .Concat(split).ToArray();

        Assert.True(LegacyDatHeader.IsTwoSectionSplitDat(dat));
        Assert.True(dat[41] > 0 && dat[119] >= 2);
        // Bytes 24 to 27 hold where section 2 starts: 288 + 48×32 = 1824.
        int off = (int)BinaryPrimitives.ReadUInt32LittleEndian(dat.AsSpan(24));
        Assert.Equal(288 + main.Length, off);
        Assert.Equal(Lrc(dat, 288), dat[2]);
        // Bytes 4 to 31 of section 2 match a fresh build whose format argument is 0, so those
        // bytes do not depend on the format.
        Assert.Equal(dat.Skip(off + 4).Take(28), LegacyDatHeader.BuildSplitSection2(splitW, h, 3, mainW, 0, 4, 2, 1, 1, 0).Skip(4));

        // Canvas size comes back from bytes 45 and 46 in 16-px units: 64 by 32.
        int pw = dat[45] * 16, ph = dat[46] * 16;
        var composed = new byte[pw * ph];
        // Copies an rw×rh block, stored row after row from src, into the canvas at (x0, y0).
        void Blit(int x0, int y0, int rw, int rh, int src)
        {
            for (int y = 0; y < rh; y++) Array.Copy(dat, src + y * rw, composed, (y0 + y) * pw + x0, rw);
        }
        // The first rectangle sits at header offset 214, and its pixels follow the 288-byte header
        // directly.
        Blit(U16(dat, 214), U16(dat, 216), U16(dat, 218), U16(dat, 220), 288);
        // The second block's position comes from offset 226, its size from section 2's bytes 4 and
        // 6, and its pixels start 32 bytes into section 2.
        Blit(U16(dat, 226), U16(dat, 228), U16(dat, off + 4), U16(dat, off + 6), off + 32);
        Assert.Equal(picture, composed);

        // A split file cut inside section 2, or whose offset is wrong, is not taken as one.
        Assert.False(LegacyDatHeader.IsTwoSectionSplitDat(dat[..(off + 16)]));
        // An offset pointing one byte too far must also fail the check.
        var moved = (byte[])dat.Clone();
        BinaryPrimitives.WriteUInt32LittleEndian(moved.AsSpan(24), (uint)off + 1);
        Assert.False(LegacyDatHeader.IsTwoSectionSplitDat(moved));
    }

    [Fact]
    public void Build_RejectsWhatTheHeaderCannotHold()
    {
        // 70000 does not fit a 16-bit width, a zero height is refused, seven rectangles are too
        // many, and the sixth argument, 1 in the round trip, may not be 0.
        Assert.Throws<ArgumentOutOfRangeException>(() => LegacyDatHeader.Build(70000, 32, 3, 1, TextImageColorFormat.Bgr233));
        Assert.Throws<ArgumentOutOfRangeException>(() => LegacyDatHeader.Build(96, 0, 3, 1, TextImageColorFormat.Bgr233));
        Assert.Throws<ArgumentException>(() => LegacyDatHeader.Build(96, 32, 3, 1, 1, 1, new (int, int, int, int)[7], TextImageColorFormat.Bgr233));
        Assert.Throws<ArgumentOutOfRangeException>(() => LegacyDatHeader.BuildSplitSection1(48, 32, 3, 4, 2, 0, 1, 10, [], TextImageColorFormat.Bgr233));
    }
}
