using System.Buffers.Binary;
using DibdProtocol.Protocol;

namespace DibdProtocol.Image;

/// <summary>
/// The 288-byte header of a text/image DAT file; the pixels follow at offset 288, row-major.
/// Offsets the program's readers use: [0..1] 01 FD, [4..5] width, [6..7] height (u16 LE), [8] colour depth (3 = one byte
/// per pixel, 16 = RGB565), [12] <see cref="TextImageColorFormat"/>, [24..27] split: offset of section 2, [41] BFormKind
/// (split kind, 0 = none), [45]/[46] screen size in 16-px blocks, [119] layout (≥ 2 = two-section split),
/// [214..] block rectangles x, y, w, h (u16 LE), 12 bytes apart (main region at 214, split region at 226).
/// Chosen where the readers say nothing: [2] LRC = XOR of bytes 4..end of the header, [3] 0, [9] multiplier
/// (number of panel frames in the body, 1 = one screen), [42] BFormSize, [43] number of block rectangles,
/// [119] = 1 for a single-section file. Other bytes are 0.
/// <para>A two-section split file is section 1 (this header, main-region size), the main pixels, section 2 (a 32-byte
/// header of the same first 16 bytes with the split-region size, then [16..19] x, y, [20]/[21] blocks, [22] kind,
/// [23] size) and the split pixels.</para>
/// </summary>
public static class LegacyDatHeader
{
    public const int HeaderSize = 288;
    public const int SectionHeaderSize = 32;
    private const int RegionBase = 214, RegionStride = 12;
    private const int MaxRegions = (HeaderSize - RegionBase) / RegionStride;
    private const byte SingleSectionLayout = 1, TwoSectionLayout = 2;

    public static byte[] Build(int width, int height, int colorDepth, int multiplier, TextImageColorFormat colorFormat) =>
        Build(width, height, colorDepth, multiplier, 0, 0, [], colorFormat);

    /// <summary>Header of a one-body file whose blocks (at most 6) are drawn as rectangles of the whole canvas.</summary>
    public static byte[] Build(int width, int height, int colorDepth, int multiplier, int bFormKind, int bFormSize,
        (int x, int y, int w, int h)[] blocks, TextImageColorFormat colorFormat)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        Positive(width, nameof(width));
        Positive(height, nameof(height));
        Positive(multiplier, nameof(multiplier));
        var h = Common(HeaderSize, width, height, colorDepth, colorFormat);
        h[9] = ToByte(multiplier, nameof(multiplier));
        WriteSplitInfo(h, width / 16, height / 16, bFormKind, bFormSize, blocks);
        h[119] = SingleSectionLayout;
        return Seal(h);
    }

    /// <summary>Header of section 1 of a two-section split file: main-region size; section 2 starts right after the main pixels.</summary>
    public static byte[] BuildSplitSection1(int mainW, int mainH, int colorDepth, int blockCountW, int blockCountH,
        int bFormKind, int bFormSize, int mainDataLength, (int, int, int, int)[] regions, TextImageColorFormat colorFormat)
    {
        ArgumentNullException.ThrowIfNull(regions);
        if (bFormKind <= 0) throw new ArgumentOutOfRangeException(nameof(bFormKind), bFormKind, "분할 DAT에는 분할 형식(BFormKind)이 필요합니다.");
        ArgumentOutOfRangeException.ThrowIfNegative(mainDataLength);
        var h = Common(HeaderSize, mainW, mainH, colorDepth, colorFormat);
        h[9] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(24), (uint)(HeaderSize + mainDataLength));
        WriteSplitInfo(h, blockCountW, blockCountH, bFormKind, bFormSize, regions);
        h[119] = TwoSectionLayout;
        return Seal(h);
    }

    /// <summary>The 32-byte header of section 2: split-region size and position.</summary>
    public static byte[] BuildSplitSection2(int splitW, int splitH, int colorDepth, int splitX, int splitY,
        int blockCountW, int blockCountH, int bFormKind, int bFormSize, TextImageColorFormat colorFormat)
    {
        var h = Common(SectionHeaderSize, splitW, splitH, colorDepth, colorFormat);
        h[9] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(16), ToU16(splitX, nameof(splitX)));
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(18), ToU16(splitY, nameof(splitY)));
        h[20] = ToByte(blockCountW, nameof(blockCountW));
        h[21] = ToByte(blockCountH, nameof(blockCountH));
        h[22] = ToByte(bFormKind, nameof(bFormKind));
        h[23] = ToByte(bFormSize, nameof(bFormSize));
        return Seal(h);
    }

    /// <summary>
    /// True for a file made of section 1 + main pixels + section 2 + split pixels: 01 FD, a split kind, layout ≥ 2, and
    /// the section-2 offset pointing at a whole 01 FD section header inside the file.
    /// </summary>
    public static bool IsTwoSectionSplitDat(byte[] dat)
    {
        if (dat is null || dat.Length <= HeaderSize || dat[0] != 0x01 || dat[1] != 0xFD) return false;
        if (dat[41] == 0 || dat[119] < TwoSectionLayout) return false;
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(dat.AsSpan(24));
        return offset >= HeaderSize && offset + SectionHeaderSize <= (uint)dat.Length
            && dat[offset] == 0x01 && dat[offset + 1] == 0xFD;
    }

    private static byte[] Common(int size, int width, int height, int colorDepth, TextImageColorFormat colorFormat)
    {
        var h = new byte[size];
        h[0] = 0x01;
        h[1] = 0xFD;
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(4), ToU16(width, nameof(width)));
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(6), ToU16(height, nameof(height)));
        h[8] = ToByte(colorDepth, nameof(colorDepth));
        h[12] = (byte)colorFormat;
        return h;
    }

    private static void WriteSplitInfo(byte[] h, int blockCountW, int blockCountH, int bFormKind, int bFormSize,
        (int x, int y, int w, int h)[] regions)
    {
        if (regions.Length > MaxRegions)
            throw new ArgumentException($"DAT 헤더에는 블록을 {MaxRegions}개까지만 넣을 수 있습니다 ({regions.Length}개).", nameof(regions));
        h[41] = ToByte(bFormKind, nameof(bFormKind));
        h[42] = ToByte(bFormSize, nameof(bFormSize));
        h[43] = (byte)regions.Length;
        h[45] = ToByte(blockCountW, nameof(blockCountW));
        h[46] = ToByte(blockCountH, nameof(blockCountH));
        for (int i = 0; i < regions.Length; i++)
        {
            var span = h.AsSpan(RegionBase + i * RegionStride);
            BinaryPrimitives.WriteUInt16LittleEndian(span, ToU16(regions[i].x, "x"));
            BinaryPrimitives.WriteUInt16LittleEndian(span[2..], ToU16(regions[i].y, "y"));
            BinaryPrimitives.WriteUInt16LittleEndian(span[4..], ToU16(regions[i].w, "w"));
            BinaryPrimitives.WriteUInt16LittleEndian(span[6..], ToU16(regions[i].h, "h"));
        }
    }

    private static byte[] Seal(byte[] h)
    {
        byte lrc = 0;
        for (int i = 4; i < h.Length; i++) lrc ^= h[i];
        h[2] = lrc;
        return h;
    }

    private static void Positive(int value, string name)
    {
        if (value <= 0) throw new ArgumentOutOfRangeException(name, value, "0보다 커야 합니다.");
    }

    private static ushort ToU16(int value, string name) =>
        value is >= 0 and <= ushort.MaxValue ? (ushort)value : throw new ArgumentOutOfRangeException(name, value, "0~65535 범위를 벗어났습니다.");

    private static byte ToByte(int value, string name) =>
        value is >= 0 and <= byte.MaxValue ? (byte)value : throw new ArgumentOutOfRangeException(name, value, "0~255 범위를 벗어났습니다.");
}
