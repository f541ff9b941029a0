/*
 * Writes and reads display image DAT files in one image directory. The writers turn RGB888 input
 * into one-byte RGB332 or two-byte RGB565 pixels, put a LegacyDatHeader header in front, and
 * overwrite the target file. Reading goes through Decode, which tries formats in a fixed order:
 * split-layer composition, a trailer header with a 16- or 8-bit body, a four-byte width/height
 * prefix, and last a bare body that matches the default size set by SetDefaultSize. Every
 * successful decode returns one byte per pixel, so 16-bit bodies are converted down to RGB332.
 */
using DalnoDex.Desktop.Helpers;
using DibdProtocol.Image;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// DAT 파일 저장/로드 서비스.
/// 픽셀은 RGB332(8bpp) 또는 RGB565(16bpp) + 헤더로 저장됩니다.
/// </summary>
public class DatFileService
{
    private readonly string _imageDir;
    /// <summary>
    /// Only the headerless branch of Decode reads these; SetDefaultSize replaces non-positive
    /// values with 96 and 32.
    /// </summary>
    private int _defaultWidth = 96;
    private int _defaultHeight = 32;

    public DatFileService()
    {
        _imageDir = AppPaths.ImageDir;
    }

    public DatFileService(string imageDir)
    {
        _imageDir = imageDir;
    }

    public string ImageDirectory
    {
        // The folder is created on every read, so callers can write into the returned path at
        // once.
        get { Directory.CreateDirectory(_imageDir); return _imageDir; }
    }

    public void SetDefaultSize(int width, int height)
    {
        _defaultWidth = width > 0 ? width : 96;
        _defaultHeight = height > 0 ? height : 32;
    }

    /// <summary>
    /// RGB332 픽셀 배열 → DAT 파일 저장.
    /// </summary>
    public string Save(byte[] rgb332Data, int entryIndex, int width, int height)
    {
        Directory.CreateDirectory(_imageDir);
        // D3 pads the index to three digits, so entry 7 becomes msg007.dat; GetDefaultPath builds
        // the same name.
        string fileName = $"msg{entryIndex:D3}.dat";
        string filePath = Path.Combine(_imageDir, fileName);
        byte[] header = LegacyDatHeader.Build(width, height, 3, 1, TextImageColorFormat.Color256);

        // FileMode.Create truncates an existing file, so saving the same entry again replaces its
        // earlier contents.
        using var fs = new FileStream(filePath, FileMode.Create);
        fs.Write(header, 0, header.Length);
        fs.Write(rgb332Data, 0, rgb332Data.Length);

        return filePath;
    }

    /// <summary>
    /// RGB888 → 색 깊이에 맞는 픽셀 포맷으로 저장.
    /// colorDepthIndex: 0=RGB332, 1=RGB565.
    /// </summary>
    public string SaveFromRgb888(byte[] rgb888Data, int entryIndex, int width, int height, int colorDepthIndex)
    {
        return SaveFromRgb888(rgb888Data, $"msg{entryIndex:D3}.dat", width, height, colorDepthIndex);
    }

    public string SaveFromRgb888(byte[] rgb888Data, string fileName, int width, int height, int colorDepthIndex)
    {
        Directory.CreateDirectory(_imageDir);
        // A rooted name is written where it points; a relative one goes into the image directory.
        var filePath = Path.IsPathRooted(fileName) ? fileName : Path.Combine(_imageDir, fileName);
        var (paletteId, textColor) = ResolveColorDepth(colorDepthIndex);

        byte[] pixelData = PackPixelsForColorDepth(rgb888Data, colorDepthIndex);

        // Index 0 gets the same palette 3 / Color256 header that ResolveColorDepth returns for it;
        // any index other than 1 ends up with RGB332 pixels and that header.
        byte[] header = colorDepthIndex == 0
            ? LegacyDatHeader.Build(width, height, 3, 1, TextImageColorFormat.Color256)
            : LegacyDatHeader.Build(width, height, paletteId, 1, textColor);

        using var fs = new FileStream(filePath, FileMode.Create);
        fs.Write(header, 0, header.Length);
        fs.Write(pixelData, 0, pixelData.Length);

        return filePath;
    }

    /// <summary>RGB332(index≠1) 또는 RGB565(index=1)의 팔레트 ID와 색 형식</summary>
    public static (int PaletteId, TextImageColorFormat ColorFormat) ResolveColorDepth(int colorDepthIndex)
    {
        // Only the exact value 1 selects RGB565; 0, 2 or a negative index all fall back to RGB332.
        if (colorDepthIndex == 1)
            return (16, TextImageColorFormat.RGB565);
        return (3, TextImageColorFormat.Color256);
    }

    public static byte[] PackPixelsForColorDepth(byte[] rgb888Data, int colorDepthIndex)
    {
        if (colorDepthIndex == 1)
            return RgbConverter.Rgb888ToRgb565(rgb888Data);
        return RgbConverter.Rgb888ToRgb332(rgb888Data);
    }

    /// <summary>보드 색 토큰이 08B 또는 08C이면 색 깊이 경고 대상입니다.</summary>
    public static bool ShouldWarnBoardColorDepth(string? boardColorToken)
    {
        // The comparison is ordinal and exact, so null, an empty string or a lowercase 08b return
        // false.
        return string.Equals(boardColorToken, "08B", StringComparison.Ordinal)
            || string.Equals(boardColorToken, "08C", StringComparison.Ordinal);
    }

    /// <summary>DAT 파일 → 픽셀 데이터 로드.</summary>
    public (int Width, int Height, byte[] PixelData)? Load(string filePath)
    {
        // A missing file returns null before any read; exceptions other than the two caught below
        // still reach the caller.
        if (!File.Exists(filePath)) return null;

        byte[] raw;
        try
        {
            raw = File.ReadAllBytes(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 읽기 실패(잠금/분리된 경로) — 호출부가 null을 "파일 없음" 폴백으로 처리한다
            return null;
        }
        return Decode(raw);
    }

    /// <summary>
    /// DAT 전체 바이트 → (width, height, pixels). 트레일러 형식(단일/Split), 크기 헤더 형식, 헤더 없는 기본 크기 형식 지원.
    /// </summary>
    public (int Width, int Height, byte[] PixelData)? Decode(byte[] raw)
    {
        if (raw == null || raw.Length < 4)
            return null;

        // 0x01 0xFD 트레일러 형식: 41 = Split 레이어, 119 = 하드웨어 픽셀 형식. 조건이 맞으면 Split 합성을 먼저 시도.
        byte layerSet = raw.Length > 41 ? raw[41] : (byte)0;
        byte hardwarePixel = raw.Length > 119 ? raw[119] : (byte)0;
        // If composition returns null the method goes on and parses the same bytes as a plain
        // trailer below.
        if (raw.Length > LegacyDatHeader.HeaderSize && raw[0] == 0x01 && raw[1] == 0xFD && layerSet > 0 && hardwarePixel >= 0x02)
        {
            // 픽셀 바디는 항상 288 오프셋에서 시작.
            if (TryComposeSplitDat(raw) is { } composed)
                return composed;
        }

        if (raw.Length > LegacyDatHeader.HeaderSize && raw[0] == 0x01 && raw[1] == 0xFD)
        {
            ushort trailerW = BitConverter.ToUInt16(raw, 4);
            ushort trailerH = BitConverter.ToUInt16(raw, 6);
            if (trailerW > 0 && trailerH > 0 && trailerW <= 4096 && trailerH <= 4096)
            {
            // A value of 16 at byte 8 marks a two-byte body, which is converted RGB565 to RGB888
            // to RGB332 so callers always get one byte per pixel; if the file is too short for
            // 16-bit data, the 8-bit check below still runs with the same dimensions.
            if (raw[8] == 16)
            {
                // For example, 96×32 at two bytes per pixel needs 6144 body bytes after the
                // header.
                int pixelBytes = trailerW * trailerH * 2;
                if (raw.Length >= LegacyDatHeader.HeaderSize + pixelBytes)
                {
                    var slice = new byte[pixelBytes];
                    Array.Copy(raw, LegacyDatHeader.HeaderSize, slice, 0, pixelBytes);
                    var rgb888 = RgbConverter.Rgb565ToRgb888(slice);
                    var pix332 = RgbConverter.Rgb888ToRgb332(rgb888);
                    return (trailerW, trailerH, pix332);
                }
            }

            int trailerPixelBytes = trailerW * trailerH * 1;
            if (raw.Length >= LegacyDatHeader.HeaderSize + trailerPixelBytes)
            {
                var slice = new byte[trailerPixelBytes];
                Array.Copy(raw, LegacyDatHeader.HeaderSize, slice, 0, trailerPixelBytes);
                return (trailerW, trailerH, slice);
            }
            }
        }

        // In the size-prefix form the length must equal exactly 4 plus width times height, e.g.
        // 96×32 needs 3076 bytes; one byte more or less rejects it.
        ushort width = BitConverter.ToUInt16(raw, 0);
        ushort height = BitConverter.ToUInt16(raw, 2);
        int pixelCount = width * height;

        if (width > 0 && height > 0 && width <= 4096 && height <= 4096
            && raw.Length == 4 + pixelCount)
        {
            var pixels = new byte[pixelCount];
            Array.Copy(raw, 4, pixels, 0, pixelCount);
            return (width, height, pixels);
        }

        // The headerless form returns the input array itself, not a copy, and only when its length
        // equals the default area exactly (3072 bytes for the 96×32 default).
        if (_defaultWidth > 0 && _defaultHeight > 0 && raw.Length == _defaultWidth * _defaultHeight)
        {
            return (_defaultWidth, _defaultHeight, raw);
        }

        return null;
    }

    /// <summary>
    /// Split 트레일러의 배경 래스터(288 오프셋)와 캔버스 래스터(24의 오프셋 + 32)를 하나의 화면으로 합성합니다.
    /// 화면 크기는 45/46 바이트 × 16. 배경을 먼저 그리고 캔버스를 덮어씁니다.
    /// </summary>
    private static (int Width, int Height, byte[] PixelData)? TryComposeSplitDat(byte[] raw)
    {
        // The screen size is stored in 16-pixel units, e.g. 6 and 2 give a 96×32 screen.
        int pw = raw[45] * 16;
        int ph = raw[46] * 16;
        if (pw <= 0 || ph <= 0 || pw > 4096 || ph > 4096)
            return null;

        // 214~220 = 배경 래스터 좌표/크기, 226~232 = 캔버스 좌표/최대 크기.
        int bgX = BitConverter.ToUInt16(raw, 214);
        int bgY = BitConverter.ToUInt16(raw, 216);
        int bgW = BitConverter.ToUInt16(raw, 218);
        int bgH = BitConverter.ToUInt16(raw, 220);
        int canvasX = BitConverter.ToUInt16(raw, 226);
        int canvasY = BitConverter.ToUInt16(raw, 228);
        int canvasMaxW = BitConverter.ToUInt16(raw, 230);
        int canvasMaxH = BitConverter.ToUInt16(raw, 232);
        if (bgW <= 0 || bgH <= 0 || canvasMaxW <= 0 || canvasMaxH <= 0)
            return null;
        if (bgX < 0 || bgY < 0 || canvasX < 0 || canvasY < 0)
            return null;

        // The background must lie wholly on screen, but the canvas is clipped: with pw 96, canvasX
        // 80 and canvasMaxW 32, cw becomes 16.
        if (bgX + bgW > pw || bgY + bgH > ph)
            return null;
        int cw = Math.Min(canvasMaxW, pw - canvasX);
        int ch = Math.Min(canvasMaxH, ph - canvasY);
        if (cw <= 0 || ch <= 0)
            return null;

        int bgBytes = bgW * bgH;
        // Background pixels start right after the fixed header, one byte each, with no section
        // header of their own.
        if (raw.Length < LegacyDatHeader.HeaderSize + bgBytes) return null;

        uint canvasOffset = BitConverter.ToUInt32(raw, 24);
        long canvasBytes = canvasOffset + LegacyDatHeader.SectionHeaderSize;
        // The canvas section must begin at or after the end of the background body, and its
        // section header must lie inside the file.
        if (canvasOffset < LegacyDatHeader.HeaderSize + bgBytes || canvasBytes > raw.Length) return null;

        // 캔버스 래스터 크기(0이면 화면 경계까지) — 경계를 넘는 영역은 자름
        int canvasW = BitConverter.ToUInt16(raw, (int)canvasOffset + 4);
        int canvasH = BitConverter.ToUInt16(raw, (int)canvasOffset + 6);
        // A zero width or height in the canvas section header stands for the clipped screen size.
        if (canvasW <= 0) canvasW = cw;
        if (canvasH <= 0) canvasH = ch;

        int canvasBodyOffset = (int)canvasOffset + LegacyDatHeader.SectionHeaderSize;
        int canvasBodyBytes = canvasW * canvasH;
        if (canvasBodyOffset + canvasBodyBytes > raw.Length) return null;

        // Screen pixels outside both rasters stay zero. The canvas keeps canvasW as its row stride
        // while only the clipped columns and rows are copied, so a canvas wider than the screen
        // loses its right edge instead of wrapping.
        byte[] composed = new byte[pw * ph];

        // 배경 래스터를 먼저 그리고
        BlitRegion(composed, pw, bgX, bgY, raw, LegacyDatHeader.HeaderSize, bgW, bgW, bgH);
        // 캔버스 래스터를 덮어씌움(겹치는 부분은 캔버스가 우선)
        BlitRegion(composed, pw, canvasX, Math.Max(0, canvasY), raw, canvasBodyOffset, canvasW, Math.Min(canvasW, cw), Math.Min(canvasH, ch));

        return (pw, ph, composed);
    }

    /// <summary>src 바디(행 간격 srcStride)의 srcW × srcH 영역을 dst(dstW 폭)의 (dstX, dstY) 좌표에 복사.</summary>
    private static void BlitRegion(byte[] dst, int dstW, int dstX, int dstY, byte[] src, int srcOffset, int srcStride, int srcW, int srcH)
    {
        for (int y = 0; y < srcH; y++)
        {
            // Nothing is bounds-checked here; callers must clip the region so every row fits, or
            // Array.Copy throws. Example: dstW 96, dstX 10 and dstY 2 put row 0 at index 202.
            int srcIdx = srcOffset + y * srcStride;
            int dstIdx = (dstY + y) * dstW + dstX;
            Array.Copy(src, srcIdx, dst, dstIdx, srcW);
        }
    }

    /// <summary>DAT 파일 로드 (파일명으로)</summary>
    public (int Width, int Height, byte[] PixelData)? LoadByName(string fileName)
    {
        // A null or empty name returns null; a relative name resolves against the image directory,
        // as in SaveFromRgb888.
        if (string.IsNullOrEmpty(fileName)) return null;
        string filePath = Path.IsPathRooted(fileName)
            ? fileName
            : Path.Combine(_imageDir, fileName);
        return Load(filePath);
    }

    public string GetDefaultPath(int entryIndex)
    {
        return Path.Combine(_imageDir, $"msg{entryIndex:D3}.dat");
    }
}
