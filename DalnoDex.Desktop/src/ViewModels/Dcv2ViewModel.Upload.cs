/*
 * Uploads the file named in SelectedFilePath to the board. The path is trimmed of quotes and must
 * have a supported extension and exist. JPEG and MJPEG files are then checked from their first 64
 * KB. A still JPEG that fails the check is re-encoded into a temporary copy with the same file
 * name, while a failing MJPEG is refused. The file goes up with progress text, and the media list
 * is reloaded after a successful upload.
 */
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Dcv2;

namespace DalnoDex.Desktop.ViewModels;

public partial class Dcv2ViewModel
{
    /// <summary>
    /// 고른 파일(SelectedFilePath)을 전광판에 보낸다. 보드는 4:2:0 JPEG만 받으므로 다른 JPEG는 4:2:0으로 다시
    /// 인코딩해 보내고, 프레임마다 다시 인코딩할 수 없는 MJPEG는 4:2:0이 아니면 보내지 않는다.
    /// </summary>
    [RelayCommand]
    private async Task UploadAsync()
    {
        if (IsBusy) return;
        // Quotes are trimmed so a path pasted as "clip.mjpg", quotes included, still resolves.
        var path = SelectedFilePath.Trim().Trim('"');
        if (!IsSupportedUploadExtension(path) || !File.Exists(path))
        {
            StatusText = "GIF·JPG 이미지나 MJPEG 영상 파일을 골라 주세요.";
            return;
        }

        IsBusy = true;
        try
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is ".jpg" or ".jpeg" or ".mjpeg" or ".mjpg")
            {
                var (chroma, changeFrame) = InspectMjpeg(path);
                // A chroma other than Yuv420, including Unknown from a read error, or a positive
                // changeFrame sends the file down the convert-or-refuse path.
                if (chroma != Dcv2MjpegCheck.Chroma.Yuv420 || changeFrame > 0)
                {
                    if (extension is ".mjpeg" or ".mjpg")
                    {
                        StatusText = "이 영상은 4:2:0 MJPEG가 아니라 전광판이 재생할 수 없습니다. 4:2:0으로 다시 만들어 주세요.";
                        return;
                    }
                    // From here path points at the temporary copy, so the upload and GuessMime use
                    // the converted bytes and the original file is left untouched.
                    path = WriteTempConvertedFile(path, Dcv2JpegConverter.ConvertTo420(await File.ReadAllBytesAsync(path)));
                }
            }

            var result = await _service.UploadFileAsync(Host, path, GuessMime(path),
                new Progress<string>(text => StatusText = text)).ConfigureAwait(true);
            if (!result.IsSuccess)
            {
                StatusText = result.Error ?? "파일을 보내지 못했습니다.";
                return;
            }
            await LoadListCoreAsync().ConfigureAwait(true);
            // This final status replaces any progress text, and it tells the user when the service
            // skipped a file that was already there.
            StatusText = result.Value.Skipped ? "같은 파일이 이미 있어 전송을 생략했습니다." : "전송 완료";
        }
        finally { IsBusy = false; }
    }

    private static string WriteTempConvertedFile(string originalPath, byte[] bytes)
    {
        // 업로드는 파일명으로 구분되므로 임시 폴더를 따로 만들고 원래 이름을 유지한다.
        var folder = Path.Combine(Path.GetTempPath(), "garbevel_dcv2_convert", Guid.NewGuid().ToString("N"));
        // Each conversion gets a fresh GUID folder, so converting two files with the same name
        // never overwrites an earlier copy.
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
            // At most 65536 bytes are read, and a smaller file is read whole.
            var length = (int)Math.Min(65536L, stream.Length);
            var buffer = new byte[length];
            var read = stream.Read(buffer, 0, length);
            // A single Read may return fewer bytes than asked, so only the first read bytes are
            // inspected.
            var chroma = Dcv2MjpegCheck.Inspect(buffer.AsSpan(0, read), out var changeFrame);
            return (chroma, changeFrame);
        }
        catch (IOException)
        {
            // Only IOException is caught here; other exceptions propagate to the caller.
            return (Dcv2MjpegCheck.Chroma.Unknown, 0);
        }
    }

    /// <summary>이미지는 GIF·JPG(JPEG), 영상은 MJPEG 만 전송할 수 있다.</summary>
    internal static bool IsSupportedUploadExtension(string? path)
    {
        // Trimming matches UploadAsync, so a quoted path passes this check the same way.
        var extension = Path.GetExtension((path ?? string.Empty).Trim().Trim('"')).ToLowerInvariant();
        return extension is ".gif" or ".jpg" or ".jpeg" or ".mjpeg" or ".mjpg";
    }

    internal static string? GuessMime(string path)
    {
        // This map covers more types than uploads accept, such as PNG and BMP. Any unlisted
        // extension gives null.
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
