using ImageMagick;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 업로드 전 JPEG를 보드에 맞게 4:2:0 JPEG(q=95)로 다시 인코딩한다. 보드가 받지 않는 4:4:4 등의 JPEG는 여기서 바로잡는다.
/// sRGB가 아니면 먼저 sRGB로 바꾼다. 리사이즈·메타데이터 제거는 하지 않는다.
/// </summary>
public static class Dcv2JpegConverter
{
    private const uint Quality = 95;

    /// <summary>
    /// JPEG 바이트를 4:2:0 JPEG 바이트로 다시 인코딩해 돌려준다.
    /// </summary>
    public static byte[] ConvertTo420(byte[] jpegBytes)
    {
        using var image = new MagickImage(jpegBytes);
        // sRGB input skips the intermediate encode and is encoded once at Quality with 4:2:0.
        if (image.ColorSpace != ColorSpace.sRGB)
        {
            image.ColorSpace = ColorSpace.sRGB;
            // sRGB로 바꾼 결과를 JPEG로 한 번 만든 뒤 다시 읽어 4:2:0으로 인코딩한다.
            using var q95 = new MagickImage(image.ToByteArray(MagickFormat.Jpeg));
            q95.Quality = Quality;
            // Chroma subsampling is forced here. Otherwise the encoder may keep the input's 4:4:4
            // layout, which the board rejects.
            q95.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", "4:2:0");
            return q95.ToByteArray(MagickFormat.Jpeg);
        }

        image.Quality = Quality;
        image.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", "4:2:0");
        return image.ToByteArray(MagickFormat.Jpeg);
    }
}
