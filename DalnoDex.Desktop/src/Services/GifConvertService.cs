using DibdProtocol.Image;
using OpenCvSharp;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// GIF → DIBD ANI 변환 서비스.
/// OpenCvSharp의 VideoCapture로 애니메이션 GIF 프레임 추출 →
/// Cv2.Resize로 디스플레이 크기 조정 → BGR → RGB → Rgb888ToRgb332 → AniFileBuilder.
///
/// GIF 프레임 크기를 디스플레이 크기로 정확히 맞춥니다.
/// - 프레임 속도를 GIF 원본에서 추출하여 보존 (기본 10fps fallback).
/// </summary>
public class GifConvertService
{
    private readonly LogService _logService;

    public GifConvertService(LogService logService)
    {
        _logService = logService;
    }

    /// <summary>
    /// GIF 파일을 DIBD ANI 바이너리로 변환합니다.
    /// </summary>
    /// <param name="gifPath">입력 GIF 파일 경로</param>
    /// <param name="displayWidth">디스플레이 너비 (px)</param>
    /// <param name="displayHeight">디스플레이 높이 (px)</param>
    /// <returns>DIBD ANI 바이너리</returns>
    public byte[] ConvertToAni(string gifPath, int displayWidth, int displayHeight)
    {
        _logService.Info($"GIF→ANI 변환 시작: \"{Path.GetFileName(gifPath)}\" → {displayWidth}x{displayHeight}");

        // 1. OpenCvSharp으로 GIF 프레임 추출 (백엔드 자동 선택)
        using var capture = new VideoCapture(gifPath, VideoCaptureAPIs.ANY);
        if (!capture.IsOpened())
        {
            throw new InvalidOperationException($"GIF 파일을 열 수 없습니다: {gifPath}");
        }

        // GIF FPS 추출 — VideoCapture.Fps 프로퍼티 사용
        int fps = (int)Math.Round(capture.Fps);

        var rgbFrames = new List<byte[]>();
        using var mat = new Mat();

        // 2. 프레임별 resize → RGB → RGB332 변환
        while (capture.Read(mat))
        {
            // An empty frame ends extraction the same way a failed Read does.
            if (mat.Empty()) break;

            Mat resized;
            if (mat.Rows == displayHeight && mat.Cols == displayWidth)
            {
                resized = mat;
            }
            else
            {
                resized = new Mat();
                Cv2.Resize(mat, resized, new Size(displayWidth, displayHeight), 0, 0, InterpolationFlags.Linear);
            }

            try
            {
                // OpenCV BGR → RGB 변환
                using var rgbMat = new Mat();
                Cv2.CvtColor(resized, rgbMat, ColorConversionCodes.BGR2RGB);

                // RGB888 바이트 추출 → RGB332
                byte[] rgb888 = new byte[displayWidth * displayHeight * 3];
                // Copies exactly width*height*3 bytes, e.g. 64x32 gives 6144. The resize above
                // guarantees rgbMat has that many pixels.
                System.Runtime.InteropServices.Marshal.Copy(rgbMat.Data, rgb888, 0, rgb888.Length);
                rgbFrames.Add(RgbConverter.Rgb888ToRgb332(rgb888));
            }
            finally
            {
                // When no resize was needed, resized aliases mat, which the outer using owns and
                // Read refills each pass, so only a Mat created here is disposed.
                if (!ReferenceEquals(resized, mat))
                    resized.Dispose();
            }
        }

        // Throws instead of building an ANI with no frames.
        if (rgbFrames.Count == 0)
        {
            throw new InvalidOperationException($"GIF에서 프레임을 추출할 수 없습니다: {gifPath}");
        }

        // FPS가 0이하면 GIF 딜레이에서 추출 (실패 시 기본값)
        int fpsToUse = fps > 0 ? fps : ExtractGifFps(gifPath);

        // RGB332 uses one byte per pixel, so a 64x32 frame is 2048B.
        _logService.Info($"GIF→ANI: {rgbFrames.Count}프레임, {fpsToUse}fps, 프레임당 {displayWidth * displayHeight}B");

        // 3. ANI 바이너리 생성
        return AniFileBuilder.Build(displayWidth, displayHeight, fpsToUse, rgbFrames.ToArray());
    }

    /// <summary>
    /// 파일이 GIF 파일인지 확장자로 판별합니다.
    /// </summary>
    public static bool IsGifFile(string? path)
    {
        // Null or empty paths are not GIFs.
        if (string.IsNullOrEmpty(path)) return false;
        return Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase);
    }

    // ── 내부 헬퍼 ────────────────────────────────────────────────────

    /// <summary>
    /// GIF 확장 블록에서 FPS를 추출합니다(Fallback).
    /// 기본값 10fps — 원본 GIF의 프레임 딜레이에서 평균 FPS를 계산합니다.
    /// </summary>
    private static int ExtractGifFps(string gifPath)
    {
        try
        {
            byte[] data = File.ReadAllBytes(gifPath);
            var delays = new List<int>();

            // GIF 확장 블록(0x21 0xF9)에서 딜레이 추출
            // Graphic Control Extension: 0x21, 0xF9, 0x04, Packed(1), Delay(2), ...
            for (int i = 0; i < data.Length - 5; i++)
            {
                // The loop bound keeps i+5 inside the array. Byte i+3 is the packed field and is
                // not read.
                if (data[i] == 0x21 && data[i + 1] == 0xF9 && data[i + 2] == 0x04)
                {
                    // Little-endian delay in hundredths of a second, e.g. bytes 0x0A 0x00 give 10,
                    // which is 100 ms.
                    int delay = data[i + 4] | (data[i + 5] << 8);
                    // Zero delays are skipped so the average below never divides by zero.
                    if (delay > 0) delays.Add(delay);
                }
            }

            if (delays.Count == 0) return 10;

            // 평균 딜레이(1/100초 단위) → FPS
            double avgDelay = delays.Average();
            // E.g. an average delay of 4 gives 25fps, and an average of 7 gives round(14.29) = 14.
            int fps = (int)Math.Round(100.0 / avgDelay);
            // A delay of 1 would give 100fps and becomes 60. A delay of 300 rounds to 0 and
            // becomes 1.
            return Math.Clamp(fps, 1, 60);
        }
        catch
        {
            // Any read or parse failure falls back to the same 10fps default as the case with no
            // delays.
            return 10;
        }
    }
}
