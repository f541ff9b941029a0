/*
 * Captures webcam frames or WPF controls to timestamped PNGs and compares them against golden
 * images. The comparison uses a mean SSIM score computed here with OpenCvSharp. Captures go to one
 * directory and golden images to another, both created at construction. CompareWithGolden links
 * the parts: it calls CalculateSsim, which loads both images in grayscale, resizes the second to
 * match the first and runs ComputeSsim. On a score below the threshold it calls GenerateDiffImage
 * to mark the differing pixels in red. A missing golden image is filled from the capture and
 * counted as a pass.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Size = OpenCvSharp.Size;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 시각 검증 서비스 — 웹캠/화면 캡처와 골든 이미지의 SSIM 비교를 수행한다.
/// </summary>
public class VisualVerificationService
{
    private readonly LogService _log;
    private readonly string _captureDir;
    private readonly string _goldenDir;

    public VisualVerificationService(LogService log, string? baseDir = null)
    {
        _log = log;
        // Without baseDir, the root is a "tests" folder four levels above the application's base
        // directory.
        string root = baseDir
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "tests");

        _captureDir = Path.GetFullPath(Path.Combine(root, "captures"));
        _goldenDir  = Path.GetFullPath(Path.Combine(root, "golden"));
        // CreateDirectory has no effect on folders that already exist, so construction can be
        // repeated.
        Directory.CreateDirectory(_captureDir);
        Directory.CreateDirectory(_goldenDir);
    }

    // ── 웹캠 캡처 ──

    /// <summary>
    /// 웹캠에서 프레임을 캡처하여 PNG로 저장한다.
    /// 반환값: 저장된 파일 경로 (실패 시 null)
    /// </summary>
    public string? CaptureWebcam(int cameraIndex = 0, string? testId = null)
    {
        try
        {
            // The using declaration releases the camera on every return path, including the
            // exception path.
            using var cap = new VideoCapture(cameraIndex, VideoCaptureAPIs.ANY);
            if (!cap.IsOpened())
            {
                _log.Error($"웹캠 열기 실패 (index={cameraIndex})");
                return null;
            }

            // These set the requested size. The saved PNG keeps whatever frame size the camera
            // actually delivers.
            cap.Set(VideoCaptureProperties.FrameWidth, 1920);
            cap.Set(VideoCaptureProperties.FrameHeight, 1080);

            using var frame = new Mat();
            // 첫 5프레임은 버리고 (워밍업)
            for (int i = 0; i < 5; i++)
                cap.Read(frame);

            // This is the sixth read, after the five warm-up reads above; only this frame's result
            // is checked.
            if (!cap.Read(frame) || frame.Empty())
            {
                _log.Error("웹캠 프레임 캡처 실패");
                return null;
            }

            // The name is a millisecond timestamp plus testId or "manual", for example
            // "<timestamp>_boot.png". Captures within the same millisecond with the same label
            // would share a name.
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            string label = testId ?? "manual";
            string filename = $"{ts}_{label}.png";
            string filepath = Path.Combine(_captureDir, filename);

            Cv2.ImWrite(filepath, frame);
            _log.Info($"웹캠 캡처 저장: {filepath}");
            return filepath;
        }
        catch (Exception ex)
        {
            _log.Error($"웹캠 캡처 예외: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// WPF FrameworkElement를 PNG로 캡처한다 (컨트롤 영역만).
    /// </summary>
    public string? CaptureScreenshot(FrameworkElement element, string? testId = null)
    {
        try
        {
            // Casting drops fractional sizes, so a width of 0.6 becomes 0 and is rejected below.
            int w = (int)element.ActualWidth;
            int h = (int)element.ActualHeight;
            if (w <= 0 || h <= 0)
            {
                _log.Error("캡처 대상 요소의 크기가 0");
                return null;
            }

            // At 96 DPI, one pixel equals one device-independent unit, so the bitmap matches
            // ActualWidth × ActualHeight.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(element);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));

            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            string label = testId ?? "screenshot";
            string filename = $"{ts}_{label}.png";
            string filepath = Path.Combine(_captureDir, filename);

            // FileMode.Create overwrites an existing file with the same name.
            using var fs = new FileStream(filepath, FileMode.Create);
            encoder.Save(fs);

            _log.Info($"스크린샷 저장: {filepath}");
            return filepath;
        }
        catch (Exception ex)
        {
            _log.Error($"스크린샷 캡처 예외: {ex.Message}");
            return null;
        }
    }

    // ── SSIM 비교 ──

    /// <summary>
    /// 두 이미지의 SSIM(구조적 유사도)을 계산한다.
    /// 반환값: 0.0(완전 다름) ~ 1.0(동일)
    /// </summary>
    public double CalculateSsim(string imagePath1, string imagePath2)
    {
        using var img1 = Cv2.ImRead(imagePath1, ImreadModes.Grayscale);
        using var img2 = Cv2.ImRead(imagePath2, ImreadModes.Grayscale);

        if (img1.Empty() || img2.Empty())
        {
            _log.Error("SSIM 계산: 이미지 로드 실패");
            // Load failure scores 0.0, which fails any positive threshold in CompareWithGolden.
            return 0.0;
        }

        // 크기가 다르면 동일 크기로 리사이즈
        if (img1.Size() != img2.Size())
        {
            // Stretches the second image to the first one's size without keeping its aspect ratio.
            Cv2.Resize(img2, img2, img1.Size());
        }

        return ComputeSsim(img1, img2);
    }

    /// <summary>
    /// 골든 테스트: 현재 캡처와 저장된 골든 이미지를 비교한다.
    /// 반환값: (합격여부, SSIM값, 차이이미지 경로)
    /// </summary>
    public (bool passed, double ssim, string? diffPath) CompareWithGolden(
        string capturePath, string goldenPath, double threshold = 0.85)
    {
        // The capture is saved into the golden directory under goldenPath's base name. A
        // goldenPath outside that directory is therefore not created, and the next call would take
        // this branch again.
        if (!File.Exists(goldenPath))
        {
            _log.Warn($"골든 이미지 없음: {goldenPath} — 현재 캡처를 골든으로 저장");
            // 골든이 없으면 현재 캡처를 골든으로 저장
            string testId = Path.GetFileNameWithoutExtension(goldenPath);
            SaveGoldenImage(capturePath, testId);
            return (true, 1.0, null);
        }

        double ssim = CalculateSsim(capturePath, goldenPath);
        // With the default 0.85, a score of 0.84 fails and produces a diff image, while 0.85
        // passes.
        bool passed = ssim >= threshold;

        // 차이 이미지 생성
        string? diffPath = null;
        if (!passed)
        {
            // The diff goes in the capture directory as "diff_" plus the capture's file name.
            string diffFilename = $"diff_{Path.GetFileName(capturePath)}";
            diffPath = Path.Combine(_captureDir, diffFilename);
            GenerateDiffImage(capturePath, goldenPath, diffPath);
        }

        _log.Info($"SSIM 비교: {ssim:F4} (기준={threshold:F2}, {(passed ? "PASS" : "FAIL")})");
        return (passed, ssim, diffPath);
    }

    /// <summary>
    /// 현재 캡처를 골든 이미지로 저장한다.
    /// </summary>
    public string SaveGoldenImage(string capturePath, string testId)
    {
        string goldenPath = Path.Combine(_goldenDir, $"{testId}.png");
        // Replaces any earlier golden image for the same testId.
        File.Copy(capturePath, goldenPath, overwrite: true);
        _log.Info($"골든 이미지 저장: {goldenPath}");
        return goldenPath;
    }

    /// <summary>
    /// 두 이미지의 차이를 시각화한 이미지를 생성한다.
    /// </summary>
    public void GenerateDiffImage(string img1Path, string img2Path, string outputPath)
    {
        using var img1 = Cv2.ImRead(img1Path, ImreadModes.Color);
        using var img2 = Cv2.ImRead(img2Path, ImreadModes.Color);

        if (img1.Empty() || img2.Empty())
        {
            _log.Error("차이 이미지 생성: 이미지 로드 실패");
            return;
        }

        if (img1.Size() != img2.Size())
            Cv2.Resize(img2, img2, img1.Size());

        using var gray1 = new Mat();
        using var gray2 = new Mat();
        Cv2.CvtColor(img1, gray1, ColorConversionCodes.BGR2GRAY);
        Cv2.CvtColor(img2, gray2, ColorConversionCodes.BGR2GRAY);

        using var diff = new Mat();
        Cv2.Absdiff(gray1, gray2, diff);

        // 이진화 (차이가 큰 지점 강조)
        using var thresh = new Mat();
        // Pixels whose gray levels differ by more than 30 become 255 in the mask; all others
        // become 0.
        Cv2.Threshold(diff, thresh, 30, 255, ThresholdTypes.Binary);

        // 원본 위에 빨간색으로 차이 표시
        using var result = img1.Clone();
        // Scalar order is blue, green, red, so (0, 0, 255) is pure red.
        using var redMask = new Mat(img1.Size(), MatType.CV_8UC3, new Scalar(0, 0, 255));
        redMask.CopyTo(result, thresh);

        // 원본과 결과를 합침 (투명도)
        using var blended = new Mat();
        // Blending the original with the marked copy half and half leaves unchanged pixels as they
        // were and tints marked pixels halfway to red.
        Cv2.AddWeighted(img1, 0.5, result, 0.5, 0, blended);

        Cv2.ImWrite(outputPath, blended);
        _log.Info($"차이 이미지 저장: {outputPath}");
    }

    /// <summary>
    /// 골든 테스트 이미지 경로를 반환한다.
    /// </summary>
    public string GetGoldenPath(string testId) => Path.Combine(_goldenDir, $"{testId}.png");
    public string CaptureDirectory => _captureDir;
    public string GoldenDirectory => _goldenDir;

    // ── SSIM 계산 (OpenCvSharp에 내장 없으므로 직접 구현) ──

    private static double ComputeSsim(Mat img1, Mat img2)
    {
        // SSIM 계산 (Wang et al. 2004)
        // 그레이스케일 이미지를 float64로 변환
        using var img1f = new Mat();
        // Converting to 64-bit floats keeps squares and products up to 65025 from saturating the
        // way 8-bit values would.
        using var img2f = new Mat();
        img1.ConvertTo(img1f, MatType.CV_64F);
        img2.ConvertTo(img2f, MatType.CV_64F);

        // SSIM 안정화 상수
        const double C1 = 6.5025;   // (0.01 * 255)^2
        const double C2 = 58.5225;  // (0.03 * 255)^2

        using var mu1Sq = new Mat(); using var mu2Sq = new Mat(); using var mu12 = new Mat();

        // These per-pixel products are blurred below to give the local means of x², y² and xy.
        Cv2.Multiply(img1f, img1f, mu1Sq);
        Cv2.Multiply(img2f, img2f, mu2Sq);
        Cv2.Multiply(img1f, img2f, mu12);

        using var g1 = new Mat(); using var g2 = new Mat();
        // An 11×11 Gaussian window with sigma 1.5 gives the local means μ1 and μ2 around each
        // pixel.
        Cv2.GaussianBlur(img1f, g1, new Size(11, 11), 1.5, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(img2f, g2, new Size(11, 11), 1.5, 0, BorderTypes.Reflect101);

        using var mu1Sq2 = new Mat(); using var mu2Sq2 = new Mat(); using var mu1mu2 = new Mat();
        Cv2.Multiply(g1, g1, mu1Sq2);
        Cv2.Multiply(g2, g2, mu2Sq2);
        Cv2.Multiply(g1, g2, mu1mu2);

        using var sigma1Sq = new Mat(); using var sigma2Sq = new Mat(); using var sigma12 = new Mat();
        using var tmp1 = new Mat(); using var tmp2 = new Mat(); using var tmp3 = new Mat();

        Cv2.GaussianBlur(mu1Sq, tmp1, new Size(11, 11), 1.5, 0, BorderTypes.Reflect101);
        // Local variance follows E[x²] − μ², and covariance likewise as E[xy] − μ1μ2 below.
        Cv2.Subtract(tmp1, mu1Sq2, sigma1Sq);

        Cv2.GaussianBlur(mu2Sq, tmp2, new Size(11, 11), 1.5, 0, BorderTypes.Reflect101);
        Cv2.Subtract(tmp2, mu2Sq2, sigma2Sq);

        Cv2.GaussianBlur(mu12, tmp3, new Size(11, 11), 1.5, 0, BorderTypes.Reflect101);
        Cv2.Subtract(tmp3, mu1mu2, sigma12);

        // SSIM 맵 계산
        using var num1 = new Mat(); using var num2 = new Mat(); using var num = new Mat();
        using var den1 = new Mat(); using var den2 = new Mat(); using var den = new Mat();

        // The numerator is (2μ1μ2 + C1)(2σ12 + C2).
        Cv2.Multiply(mu1mu2, new Scalar(2), num1);
        Cv2.Add(num1, new Scalar(C1), num1);

        Cv2.Multiply(sigma12, new Scalar(2), num2);
        Cv2.Add(num2, new Scalar(C2), num2);

        Cv2.Multiply(num1, num2, num);

        // The denominator is (μ1² + μ2² + C1)(σ1² + σ2² + C2). For identical images, μ1 = μ2 and
        // σ12 = σ1² = σ2², so numerator and denominator match at every pixel and the mean is 1.0.
        Cv2.Add(mu1Sq2, mu2Sq2, den1);
        Cv2.Add(den1, new Scalar(C1), den1);

        Cv2.Add(sigma1Sq, sigma2Sq, den2);
        Cv2.Add(den2, new Scalar(C2), den2);

        Cv2.Multiply(den1, den2, den);

        using var ssimMap = new Mat();
        // Element-wise division gives one SSIM value per pixel. Since the image is single-channel,
        // Mean().Val0 is their plain average.
        Cv2.Divide(num, den, ssimMap);

        // 평균 SSIM 값 반환
        return (ssimMap.Mean()).Val0;
    }
}
