using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Dcv2;

namespace DalnoDex.Desktop.ViewModels;

public partial class Dcv2ViewModel
{
    private static string WriteTempConvertedFile(string originalPath, byte[] bytes)
    {
        // 업로드는 파일명으로 구분되므로 임시 폴더를 따로 만들고 원래 이름을 유지한다.
        var folder = Path.Combine(Path.GetTempPath(), "garbevel_dcv2_convert", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(originalPath));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>MJPEG 파일 앞부분(최대 64KB)을 읽어 색상 저장 방식을 확인한다.</summary>
    private static (Dcv2MjpegCheck.Chroma, int) InspectMjpeg(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var length = (int)Math.Min(65536L, stream.Length);
            var buffer = new byte[length];
            var read = stream.Read(buffer, 0, length);
            var chroma = Dcv2MjpegCheck.Inspect(buffer.AsSpan(0, read), out var changeFrame);
            return (chroma, changeFrame);
        }
        catch (IOException)
        {
            return (Dcv2MjpegCheck.Chroma.Unknown, 0);
        }
    }

    /// <summary>이미지는 GIF·JPG(JPEG), 영상은 MJPEG 만 전송할 수 있다.</summary>
    internal static bool IsSupportedUploadExtension(string? path)
    {
        var extension = Path.GetExtension((path ?? string.Empty).Trim().Trim('"')).ToLowerInvariant();
        return extension is ".gif" or ".jpg" or ".jpeg" or ".mjpeg" or ".mjpg";
    }

    internal static string? GuessMime(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".gif" => "image/gif",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            ".mjpg" or ".mjpeg" => "video/x-motion-jpeg",
            ".ani" => "application/x-dibd-ani",
            _ => null,
        };
    }
}
