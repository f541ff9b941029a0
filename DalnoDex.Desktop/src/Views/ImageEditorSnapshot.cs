namespace DalnoDex.Desktop.Views;

/// <summary>
/// 이미지 편집기의 되돌리기 한 칸: 픽셀·칠한 칸·배경 이미지 목록. 편집기는 배열과 이미지 위치를 제자리에서 바꾸므로
/// 만들 때 깊은 복사로 잡아 두고, <see cref="CloneOut"/>도 새 복사본을 내준다 (편집기가 그것을 살아 있는 상태로 쓴다).
/// </summary>
public sealed class ImageEditorSnapshot
{
    private readonly byte[,] _pixels;
    private readonly bool[,] _painted;
    private readonly BgImageItem[] _images;
    private readonly int _imageCount;
    private readonly int _activeImageIndex;

    public ImageEditorSnapshot(byte[,] pixelData, bool[,] painted, BgImageItem[] images, int imageCount, int activeImageIndex)
    {
        // Deep copies, because the editor keeps mutating its own arrays after the snapshot is
        // taken.
        _pixels = (byte[,])pixelData.Clone();
        _painted = (bool[,])painted.Clone();
        _images = CopyImages(images);
        _imageCount = imageCount;
        _activeImageIndex = activeImageIndex;
    }

    /// <summary>
    /// Each call hands out fresh copies, so the same snapshot can be applied again after undo/redo
    /// without sharing arrays.
    /// </summary>
    public (byte[,] pixels, bool[,] painted, BgImageItem[] images, int count, int active) CloneOut() =>
        ((byte[,])_pixels.Clone(), (bool[,])_painted.Clone(), CopyImages(_images), _imageCount, _activeImageIndex);

    private static BgImageItem[] CopyImages(BgImageItem[] images) =>
        images.Select(i => i is null ? new BgImageItem() : new BgImageItem { Path = i.Path, X = i.X, Y = i.Y }).ToArray();
}
