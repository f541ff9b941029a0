using System.Buffers.Binary;

namespace DibdProtocol.Image;

/// <summary>
/// Builds an ANI animation file: a 16-byte header, then every frame (width·height bytes, one LED 8-bit colour per pixel) in order.
/// Header: [0..3] "ANI" 0x00, [4..5] width, [6..7] height, [8..9] frame count (u16 LE), [10] frames per second,
/// [11] colour depth 3 (one byte per pixel, as in DAT files), [12..15] 0. The program reads width, height and the first frame at 16;
/// the other fields are chosen here.
/// </summary>
public static class AniFileBuilder
{
    public const int HeaderSize = 16;

    /// <param name="fps">Stored in one byte: clamped to 1..255 (a GIF without timing still plays).</param>
    public static byte[] Build(int width, int height, int fps, byte[][] frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (width is <= 0 or > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(width), width, "폭이 범위를 벗어났습니다.");
        if (height is <= 0 or > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(height), height, "높이가 범위를 벗어났습니다.");
        if (frames.Length is 0 or > ushort.MaxValue) throw new ArgumentException($"프레임 수가 잘못되었습니다 ({frames.Length}).", nameof(frames));
        int frameSize = width * height;
        for (int i = 0; i < frames.Length; i++)
        {
            if (frames[i]?.Length != frameSize)
                throw new ArgumentException($"{i}번 프레임 크기가 {width}x{height}({frameSize}B)와 다릅니다 ({frames[i]?.Length ?? 0}B).", nameof(frames));
        }

        var file = new byte[HeaderSize + (long)frameSize * frames.Length];
        "ANI"u8.CopyTo(file);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(4), (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(6), (ushort)height);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(8), (ushort)frames.Length);
        file[10] = (byte)Math.Clamp(fps, 1, 255);
        file[11] = 3;
        for (int i = 0; i < frames.Length; i++)
            frames[i].CopyTo(file, HeaderSize + i * frameSize);
        return file;
    }
}
