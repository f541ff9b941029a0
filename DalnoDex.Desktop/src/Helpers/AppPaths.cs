/*
 * Resolves fixed folder paths under the executable's base directory once, at type initialization:
 * Data and its Image, Playlist and Video subfolders, plus Font and Firmware.
 */
namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// 앱 데이터·리소스 경로. 이미지/플레이리스트는 exe 폴더의 Data/ 아래에 저장.
/// </summary>
public static class AppPaths
{
    private static readonly string _base = AppDomain.CurrentDomain.BaseDirectory;

    public static string ImageDir { get; } = Path.Combine(_base, "Data", "Image");
    public static string PlaylistDir { get; } = Path.Combine(_base, "Data", "Playlist");
    public static string VideoDir { get; } = Path.Combine(_base, "Data", "Video");
    public static string FontDir { get; } = Path.Combine(_base, "Font");
    public static string FirmwareDir { get; } = Path.Combine(_base, "Firmware");
    public static string DataDir { get; } = Path.Combine(_base, "Data");

    /// <summary>
    /// CreateDirectory does nothing for an existing folder and creates missing parents, so repeat
    /// calls are harmless and Data comes into being through its subfolders.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(ImageDir);
        Directory.CreateDirectory(PlaylistDir);
        Directory.CreateDirectory(VideoDir);
        Directory.CreateDirectory(FontDir);
        Directory.CreateDirectory(FirmwareDir);
    }
}
