/*
 * Hosts a pixel editor for a fixed-size LED canvas. It stacks up to four file-backed images, each
 * at an integer cell offset, and places a pen-painted layer on top. Every render draws the images
 * into an offscreen Pbgra32 bitmap of canvas size, packs it to RGB332 (or RGB888 for 16-bit
 * export), and overlays cells flagged in _painted with _pixelData. Mutating actions push an undo
 * snapshot before they change state. _isLoading mutes radio and textbox handlers while the code
 * writes to those controls. The result leaves either as a DAT file (header plus RGB332 or RGB565
 * pixels), reported through ResultDatPath and DialogResult, or as a BMP/PNG/JPEG export.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Image;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Views;

public partial class ImageEditorWindow : Window
{
    /// <summary>
    /// Size of the fixed _images array; _imageCount tracks how many leading slots are in use.
    /// </summary>
    private const int MaxImages = 4;
    /// <summary>
    /// Screen pixels between LED cells and around the border; the canvas width is cells * Step +
    /// Gap.
    /// </summary>
    private const int Gap = 1;
    private readonly int _canvasWidth;
    private readonly int _canvasHeight;
    /// <summary>
    /// Screen pitch of one cell. With the default pixel size of 3 this is 4, so a 96x32 canvas
    /// spans 385x129 screen pixels.
    /// </summary>
    private int Step => _pixelSize + Gap;
    private int _pixelSize = 3;
    /// <summary>
    /// Null until a DAT export succeeds.
    /// </summary>
    public byte[,]? ResultImageData { get; private set; }
    public int ResultWidth => _canvasWidth;
    public int ResultHeight => _canvasHeight;
    public string? ResultDatPath { get; private set; }

    private readonly BlockTransferService? _transferService;
    private readonly LogService? _logService;

    private readonly SettingService? _settingService;
    private readonly string? _boardColorToken;
    /// <summary>
    /// 0 selects the 256-colour RGB332 output and 1 selects the 16-bit RGB565 output; it is re-read
    /// from settings on every DAT build.
    /// </summary>
    private int _colorDepthIndex;
    private int _imageCount;
    /// <summary>
    /// Slots at or beyond _imageCount hold empty placeholder items, so they are never null.
    /// </summary>
    private readonly BgImageItem[] _images = new BgImageItem[MaxImages];
    /// <summary>
    /// -1 means no image is selected, and then no marquee is drawn.
    /// </summary>
    private int _activeImageIndex = -1;
    /// <summary>
    /// While true, the Checked and TextChanged handlers return early, so programmatic control
    /// updates do not re-enter selection or position logic.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Makes closing the window ask for confirmation; it is cleared only by a successful image save
    /// or an explicit discard.
    /// </summary>
    private bool _modified;

    /// <summary>
    /// Palette swatch highlighted at start. -1 means no swatch matches the current colour.
    /// </summary>
    private int _selectedColorIndex = 7;
    private byte _currentColor = RgbConverter.PackRgb332(255, 255, 255);
    private readonly Border[] _colorBorders = new Border[EditorData.Colors.Length];

    /// <summary>
    /// Pen colours indexed [x, y] as packed RGB332. A cell counts only where the matching _painted
    /// flag is set.
    /// </summary>
    private byte[,] _pixelData;
    /// <summary>
    /// Marks cells the pen has drawn. These cells override the image layer in every composite, so
    /// black paint still differs from "not painted".
    /// </summary>
    private bool[,] _painted;

    private bool _isDrawing;

    private readonly ImageEditorUndoStack _undoStack;

    private ToolMode _toolMode = ToolMode.Pen;
    private bool _isDragging;
    private Point _dragStart;
    /// <summary>
    /// Image offset in cells when a drag began. Each move recomputes from these values and
    /// _dragStart rather than adding up deltas.
    /// </summary>
    private int _dragStartX, _dragStartY;

    private RadioButton[] _imageRadios = [];
    private TextBox[] _imgXBoxes = [];
    private TextBox[] _imgYBoxes = [];
    private bool _isClosing;
    /// <summary>
    /// Empty means Save falls back to Save As and the schedule DAT is named image.dat.
    /// </summary>
    private string _currentImagePath = "";

    public ImageEditorWindow(BlockTransferService? transferService = null, LogService? logService = null, int canvasWidth = 96, int canvasHeight = 32, SettingService? settingService = null, string? boardColorToken = null)
    {
        // Non-positive sizes fall back to 96x32, so the arrays and bitmaps below are never
        // zero-sized.
        _canvasWidth = canvasWidth > 0 ? canvasWidth : 96;
        _canvasHeight = canvasHeight > 0 ? canvasHeight : 32;
        // Held true through construction so the radios built in RebuildImageList do not fire
        // SelectImage before the window exists.
        _isLoading = true;
        InitializeComponent();
        _transferService = transferService;
        _logService = logService;
        _settingService = settingService;
        _boardColorToken = boardColorToken;
        _pixelData = new byte[_canvasWidth, _canvasHeight];
        _painted = new bool[_canvasWidth, _canvasHeight];
        _undoStack = new ImageEditorUndoStack();

        for (int i = 0; i < MaxImages; i++)
            _images[i] = new BgImageItem();

        int cw = _canvasWidth * Step + Gap, ch = _canvasHeight * Step + Gap;
        // Defaults give a 385x129 canvas, so Width = max(550, 465) = 550 and Height = max(436,
        // 425) = 436.
        Width = Math.Max(550, cw + 80);
        Height = Math.Max(436, 236 + ch + 60);
        InitCanvas();
        BuildColorPalette();
        UpdateCurrentColorSwatch();
        RebuildImageList();
        SetToolMode(ToolMode.Pen);
        _isLoading = false;
        // The first render waits for Loaded because RenderComposite reads
        // ImageCanvas.ActualWidth/ActualHeight, which stay zero until layout has run.
        Loaded += (_, _) => RenderComposite();
    }

    private void RefreshColorDepthFromSettings()
    {
        // Any stored value outside 0..1 is clamped. With no setting service the editor uses the
        // 256-colour mode.
        _colorDepthIndex = Math.Clamp(_settingService?.Current.ImageColorDepthIndex ?? 0, 0, 1);
    }

    private string ColorDepthLabel => _colorDepthIndex == 1 ? "16비트" : "256색";

    private void WarnIfColorDepthMismatch()
    {
        // Only a 16-bit export on a board that DatFileService flags gets a warning. The export
        // still goes ahead afterwards.
        if (_colorDepthIndex == 1 && DatFileService.ShouldWarnBoardColorDepth(_boardColorToken))
        {
            DialogService.Instance.ShowToast("이 보드는 256색 보드입니다. 16비트 이미지는 정상 표출되지 않을 수 있습니다.", ToastType.Warning);
        }
    }

    private void InitCanvas()
    {
        ImageCanvas.Width = _canvasWidth * Step + Gap;
        ImageCanvas.Height = _canvasHeight * Step + Gap;
        ImageCanvas.Background = System.Windows.Media.Brushes.Black;
    }

    // ===== 다중 이미지 관리 =====


    private void RebuildImageList()
    {
        // Rebuilds every row from _images. Callers must run this after any change to _imageCount
        // so the radio and textbox arrays match the count.
        pnlImageList.Children.Clear();
        _imageRadios = new RadioButton[_imageCount];
        _imgXBoxes = new TextBox[_imageCount];
        _imgYBoxes = new TextBox[_imageCount];

        for (int i = 0; i < _imageCount; i++)
        {
            // Copied into a loop-local variable so each handler closure keeps its own row index.
            int idx = i;
            var img = _images[i];
            string name = string.IsNullOrEmpty(img.Path) ? "(없음)" : Truncate(System.IO.Path.GetFileName(img.Path), 15);
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };

            var radio = new RadioButton { GroupName = "ImageItems", IsChecked = i == _activeImageIndex, Content = $"이미지{i + 1}  {name}", FontWeight = System.Windows.FontWeights.SemiBold };
            // Skipped while _isLoading, which is true for the whole rebuild when called from the
            // constructor.
            radio.Checked += (_, _) => { if (!_isLoading) SelectImage(idx); };
            _imageRadios[i] = radio;

            var posRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 4, 0, 0) };
            posRow.Children.Add(new TextBlock { Text = "가로", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            var xBox = new TextBox { Text = img.X.ToString(), Width = 40, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 2, 0) };
            xBox.TextChanged += (_, _) => OnImgPosChanged(idx);
            _imgXBoxes[i] = xBox;
            posRow.Children.Add(xBox);
            posRow.Children.Add(new TextBlock { Text = "px", VerticalAlignment = VerticalAlignment.Center, Foreground = (System.Windows.Media.Brush)FindResource("Text.Tertiary"), Margin = new Thickness(0, 0, 8, 0) });
            posRow.Children.Add(new TextBlock { Text = "세로", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            var yBox = new TextBox { Text = img.Y.ToString(), Width = 40, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 2, 0) };
            yBox.TextChanged += (_, _) => OnImgPosChanged(idx);
            _imgYBoxes[i] = yBox;
            posRow.Children.Add(yBox);
            posRow.Children.Add(new TextBlock { Text = "px", VerticalAlignment = VerticalAlignment.Center, Foreground = (System.Windows.Media.Brush)FindResource("Text.Tertiary") });

            panel.Children.Add(radio);
            panel.Children.Add(posRow);
            pnlImageList.Children.Add(panel);
        }
    }

    private void OnImgPosChanged(int idx)
    {
        // The count check guards rows whose TextChanged fires after an image has been removed.
        if (_isLoading || idx >= _imageCount) return;
        // Text that does not parse leaves the offset unchanged. Values are clamped to 0..canvas
        // width inclusive, so typing 200 on a 96-wide canvas stores 96.
        if (int.TryParse(_imgXBoxes[idx].Text, out int rx)) _images[idx].X = Math.Clamp(rx, 0, _canvasWidth);
        if (int.TryParse(_imgYBoxes[idx].Text, out int ry)) _images[idx].Y = Math.Clamp(ry, 0, _canvasHeight);
        RenderComposite();
    }

    private void UpdateImageListPreview()
    {
        // Pushes offsets changed by dragging back into the textboxes, writing only boxes whose
        // text differs.
        for (int i = 0; i < _imageCount; i++)
        {
            if (i < _imgXBoxes.Length && _imgXBoxes[i].Text != _images[i].X.ToString())
            {
                // Keeps the TextChanged handler from re-parsing the value and rendering once per
                // box during a drag.
                _isLoading = true;
                _imgXBoxes[i].Text = _images[i].X.ToString();
                _isLoading = false;
            }
            if (i < _imgYBoxes.Length && _imgYBoxes[i].Text != _images[i].Y.ToString())
            {
                _isLoading = true;
                _imgYBoxes[i].Text = _images[i].Y.ToString();
                _isLoading = false;
            }
        }
    }

    private void SelectImage(int idx)
    {
        _activeImageIndex = idx;
        // Checking the radio in code would fire its Checked handler and call back into
        // SelectImage, so the handler is muted around it.
        _isLoading = true;
        if (idx >= 0 && idx < _imageRadios.Length)
            _imageRadios[idx].IsChecked = true;
        _isLoading = false;
        RenderComposite();
    }

    private void OnAddImage(object sender, RoutedEventArgs e)
    {
        if (_imageCount >= MaxImages)
        {
            DialogService.Instance.ShowToast($"최대 {MaxImages}개까지 추가 가능합니다.", ToastType.Info);
            return;
        }
        var dlg = new OpenFileDialog
        {
            Filter = "이미지 (*.bmp;*.png;*.jpg)|*.bmp;*.png;*.jpg;*.jpeg",
            Title = "이미지 선택",
            InitialDirectory = AppPaths.ImageDir
        };
        if (dlg.ShowDialog(this) != true) return;
        // The snapshot is taken after the dialog, so a cancelled pick leaves no undo entry.
        PushUndoSnapshot();
        _images[_imageCount] = new BgImageItem { Path = dlg.FileName };
        _activeImageIndex = _imageCount;
        _imageCount++;
        _modified = true;
        RebuildImageList();
        SelectImage(_activeImageIndex);
    }

    private void OnRemoveImage(object sender, RoutedEventArgs e)
    {
        // Needs a selected image. Ignored when there is none.
        if (_activeImageIndex < 0 || _activeImageIndex >= _imageCount) return;
        PushUndoSnapshot();
        RemoveImageAt(_activeImageIndex);
        _modified = true;
        RebuildImageList();
        // RemoveImageAt has already clamped the active index, or set it to -1 when the list became
        // empty.
        if (_activeImageIndex >= 0) SelectImage(_activeImageIndex);
        else RenderComposite();
    }

    private void RemoveImageAt(int index)
    {
        // Shifts the later slots down one place so images stay packed at the front and keep their
        // drawing order.
        for (int i = index; i < _imageCount - 1; i++)
            _images[i] = _images[i + 1];
        _images[_imageCount - 1] = new BgImageItem();
        _imageCount--;
        // Keeps the selection at the same position or moves it to the new last item. For example,
        // removing index 2 of 3 leaves count 2 and active index 1.
        _activeImageIndex = _imageCount > 0 ? Math.Min(_activeImageIndex, _imageCount - 1) : -1;
    }

    /// <summary>
    /// Merges the active image into the paint layer inside its own rectangle, then drops it from
    /// the list, so it can no longer be moved but can be drawn over.
    /// </summary>
    private void OnFixImage(object sender, RoutedEventArgs e)
    {
        if (_activeImageIndex < 0 || _activeImageIndex >= _imageCount) return;
        var img = _images[_activeImageIndex];
        if (string.IsNullOrEmpty(img.Path) || !System.IO.File.Exists(img.Path))
        {
            DialogService.Instance.ShowToast("고정할 이미지가 없습니다.", ToastType.Info);
            return;
        }
        PushUndoSnapshot();
        // Same fallback rules as GetImageSize: a file that cannot be read reports 16x16.
        var (imgW, imgH) = GetImageSize(img.Path);
        var (rgb332, alpha) = RenderSingleImageWithAlpha(img);
        ImageEditorCompositing.BakeRegion(rgb332, alpha, _canvasWidth, _canvasHeight, img.X, img.Y, imgW, imgH, _pixelData, _painted);
        RemoveImageAt(_activeImageIndex);
        _modified = true;
        RebuildImageList();
        if (_activeImageIndex >= 0) SelectImage(_activeImageIndex);
        else RenderComposite();
    }

    /// <summary>
    /// Renders one image with no background fill, so uncovered pixels keep alpha 0. The returned
    /// alpha array gives per-cell coverage alongside the packed colour.
    /// </summary>
    private (byte[] rgb332, byte[] alpha) RenderSingleImageWithAlpha(BgImageItem img)
    {
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            if (!string.IsNullOrEmpty(img.Path) && System.IO.File.Exists(img.Path))
            {
                try
                {
                    var src = new System.Windows.Media.Imaging.BitmapImage();
                    src.BeginInit();
                    src.UriSource = new Uri(img.Path);
                    src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    src.EndInit();
                    src.Freeze();
                    // The image is drawn at its cell offset at one device pixel per source pixel.
                    // Anything past the canvas edge is clipped by the target bitmap size.
                    dc.DrawImage(src, new System.Windows.Rect(img.X, img.Y, src.PixelWidth, src.PixelHeight));
                }
                catch { }
            }
        }
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(_canvasWidth, _canvasHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(dv);
        // Pbgra32 stores four bytes per pixel in B, G, R, A order, with colour premultiplied by
        // alpha. Partly transparent edges therefore pack to darker RGB332 values.
        int stride = _canvasWidth * 4;
        byte[] pixels = new byte[stride * _canvasHeight];
        rtb.CopyPixels(pixels, stride, 0);
        byte[] rgb332 = new byte[_canvasWidth * _canvasHeight];
        byte[] alpha = new byte[_canvasWidth * _canvasHeight];
        for (int i = 0; i < _canvasWidth * _canvasHeight; i++)
        {
            byte b = pixels[i * 4], g = pixels[i * 4 + 1], r = pixels[i * 4 + 2];
            rgb332[i] = RgbConverter.PackRgb332(r, g, b);
            alpha[i] = pixels[i * 4 + 3];
        }
        return (rgb332, alpha);
    }

    /// <summary>
    /// The click cell comes from screen coordinates divided by the cell pitch. What happens next
    /// depends on the active tool.
    /// </summary>
    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(ImageCanvas);
        var (cellX, cellY) = ImageEditorCompositing.ScreenToCell(pos.X, pos.Y, Step);

        switch (_toolMode)
        {
            case ToolMode.Move:
                TryStartDrag(cellX, cellY, pos);
                break;
            case ToolMode.Eyedropper:
                PickColorAt(cellX, cellY);
                // The eyedropper works for one click only and then hands control back to the pen.
                SetToolMode(ToolMode.Pen);
                break;
            default:
                // One undo snapshot covers the whole pen stroke, including every cell painted
                // while the button stays down.
                PushUndoSnapshot();
                _isDrawing = true;
                PaintPixel(pos);
                // Capturing the mouse keeps move and up events coming when the pointer leaves the
                // canvas, so the stroke ends cleanly in OnCanvasMouseUp.
                System.Windows.Input.Mouse.Capture(ImageCanvas);
                break;
        }
    }


    private void TryStartDrag(int cellX, int cellY, Point pos)
    {
        // Searches from the last image down because later images are drawn over earlier ones, so
        // the topmost image under the cursor wins.
        for (int i = _imageCount - 1; i >= 0; i--)
        {
            var img = _images[i];
            var (w, h) = GetImageSize(img.Path);
            // Hit-tests in cell units against the image's pixel size. Missing files count as 16x16
            // (see GetImageSize).
            if (cellX >= img.X && cellX < img.X + w && cellY >= img.Y && cellY < img.Y + h)
            {
                SelectImage(i); // 드래그 대상 선택
                // The snapshot is taken only on a hit, so clicking empty canvas in Move mode adds
                // nothing to the undo history.
                PushUndoSnapshot();
                _isDragging = true;
                _dragStart = pos;
                _dragStartX = img.X;
                _dragStartY = img.Y;
                System.Windows.Input.Mouse.Capture(ImageCanvas);
                return;
            }
        }
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (_isDragging && _activeImageIndex >= 0)
        {
            var pos = e.GetPosition(ImageCanvas);
            int step = this.Step;
            // The cast truncates toward zero. With step 4, a 7-pixel move right gives +1 cell and
            // a 7-pixel move left gives -1, so small jitters do not shift the image.
            int dx = (int)((pos.X - _dragStart.X) / step);
            int dy = (int)((pos.Y - _dragStart.Y) / step);
            // Offsets clamp to 0..canvas size inclusive. An image cannot be dragged to a negative
            // offset but can be pushed fully off the right or bottom edge.
            int newX = Math.Clamp(_dragStartX + dx, 0, _canvasWidth);
            int newY = Math.Clamp(_dragStartY + dy, 0, _canvasHeight);
            _images[_activeImageIndex].X = newX;
            _images[_activeImageIndex].Y = newY;
            UpdateImageListPreview();
            RenderComposite();
            return;
        }

        // The button-state check stops painting if the release happened without a MouseUp reaching
        // this window.
        if (_isDrawing && e.LeftButton == MouseButtonState.Pressed)
            PaintPixel(e.GetPosition(ImageCanvas));
    }

    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends both a drag and a stroke, whichever one is active, and releases the capture taken
        // on mouse down.
        _isDragging = false;
        _isDrawing = false;
        System.Windows.Input.Mouse.Capture(null);
    }

    private void PaintPixel(Point pos)
    {
        var (cellX, cellY) = ImageEditorCompositing.ScreenToCell(pos.X, pos.Y, Step);
        // Cells outside the canvas are ignored. This can happen during a captured stroke that
        // leaves the canvas area.
        if (cellX < 0 || cellX >= _canvasWidth || cellY < 0 || cellY >= _canvasHeight) return;
        _pixelData[cellX, cellY] = _currentColor;
        _painted[cellX, cellY] = true;
        _modified = true;
        RenderComposite();
    }

    private void PickColorAt(int cellX, int cellY)
    {
        // Samples the full composite, so the eyedropper can pick colours from background images as
        // well as paint.
        var composite = BuildComposite();
        if (composite == null)
        {
            return;
        }
        var picked = ImageEditorCompositing.PickColor(composite, _canvasWidth, _canvasHeight, cellX, cellY);
        if (picked.HasValue)
        {
            SetCurrentColor(picked.Value);
        }
    }

    private void SetCurrentColor(byte rgb332)
    {
        _currentColor = rgb332;
        // Can return -1 when the picked colour matches no palette entry. In that case no swatch is
        // highlighted, but the pen still uses the picked colour.
        _selectedColorIndex = FindPaletteIndex(rgb332);
        UpdateColorSelection();
        UpdateCurrentColorSwatch();
    }

    private static int FindPaletteIndex(byte rgb332)
    {
        // Compares after packing to RGB332, so several palette colours can map to the same byte.
        // The first match wins.
        for (int i = 0; i < EditorData.Colors.Length; i++)
        {
            var parsed = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(EditorData.Colors[i].HexRgb);
            if (RgbConverter.PackRgb332(parsed.R, parsed.G, parsed.B) == rgb332)
            {
                return i;
            }
        }
        return -1;
    }

    private void RenderComposite()
    {
        if (ImageCanvas == null) return;
        var editorComposite = BuildComposite();
        if (editorComposite == null) return;

        // The canvas is resized on every render so zoom changes take effect before the renderer
        // measures it.
        ImageCanvas.Width = _canvasWidth * Step + Gap;
        ImageCanvas.Height = _canvasHeight * Step + Gap;
        ImageCanvas.UpdateLayout();

        LedRenderer.RenderRgb332Fit(ImageCanvas, _canvasWidth, _canvasHeight, editorComposite, 0);

        double actualW = ImageCanvas.ActualWidth, actualH = ImageCanvas.ActualHeight;
        // Works out the whole-pixel cell pitch that fits the measured canvas. At 385x129 for
        // 96x32: maxX = 4-1 = 3, maxY = 4-1 = 3, so step = 4 and the offset is 0.
        int maxX = (int)(actualW / _canvasWidth) - 1, maxY = (int)(actualH / _canvasHeight) - 1;
        int step = Math.Max(1, Math.Min(maxX, maxY)) + 1;
        int canvasW = _canvasWidth * step + 1, canvasH = _canvasHeight * step + 1;
        // Centres the grid inside the canvas when the measured size is larger than cells * step +
        // 1.
        double offX = (actualW - canvasW) / 2.0, offY = (actualH - canvasH) / 2.0;

        if (_activeImageIndex >= 0 && _activeImageIndex < _imageCount)
        {
            var img = _images[_activeImageIndex];
            var (iw, ih) = GetImageSize(img.Path);
            // Images with no pixels get no marquee; missing files still show one because of the
            // 16x16 fallback.
            if (iw > 0 && ih > 0)
            {
                var marquee = new System.Windows.Shapes.Rectangle
                {
                    Width = iw * step,
                    Height = ih * step,
                    Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 255)),
                    StrokeThickness = 1,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 },
                    Fill = System.Windows.Media.Brushes.Transparent
                };
                // The marquee is positioned with the same step and offsets used for the grid, so
                // it sits over the image's cells.
                Canvas.SetLeft(marquee, offX + img.X * step);
                Canvas.SetTop(marquee, offY + img.Y * step);
                ImageCanvas.Children.Add(marquee);
            }
        }
    }

    /// <summary>
    /// Images use the black background from RenderImagesToPbgra32, with the paint layer overlaid on
    /// top. The result is one RGB332 byte per cell in row-major order.
    /// </summary>
    private byte[] BuildComposite()
    {
        var baseLayer = RenderImagesToRgb332(_images.Take(_imageCount));
        return ImageEditorCompositing.ApplyPaintLayer(baseLayer, _pixelData, _painted, _canvasWidth, _canvasHeight);
    }

    /// <summary>
    /// Builds the same composite at full 8-bit precision for the 16-bit export, so background
    /// images are not reduced to RGB332 first.
    /// </summary>
    private byte[] BuildCompositeRgb888()
    {
        var basePixels = RenderImagesToRgb888(_images.Take(_imageCount));
        for (int y = 0; y < _canvasHeight; y++)
        {
            for (int x = 0; x < _canvasWidth; x++)
            {
                if (_painted[x, y])
                {
                    // Painted cells only hold RGB332, so their colour is expanded back to three
                    // bytes; the background pixels keep their full values.
                    var paintedRgb = RgbConverter.Rgb332ToRgb888([_pixelData[x, y]]);
                    // Row-major RGB888 index. For example, x = 2 and y = 1 on a 96-wide canvas
                    // gives (96 + 2) * 3 = 294.
                    int idx = (y * _canvasWidth + x) * 3;
                    basePixels[idx] = paintedRgb[0];
                    basePixels[idx + 1] = paintedRgb[1];
                    basePixels[idx + 2] = paintedRgb[2];
                }
            }
        }
        return basePixels;
    }

    private byte[] RenderImagesToRgb332(IEnumerable<BgImageItem> images)
    {
        var pixels = RenderImagesToPbgra32(images);
        byte[] result = new byte[_canvasWidth * _canvasHeight];
        for (int i = 0; i < _canvasWidth * _canvasHeight; i++)
        {
            byte b = pixels[i * 4], g = pixels[i * 4 + 1], r = pixels[i * 4 + 2];
            result[i] = RgbConverter.PackRgb332(r, g, b);
        }
        return result;
    }

    private byte[] RenderImagesToRgb888(IEnumerable<BgImageItem> images)
    {
        var pixels = RenderImagesToPbgra32(images);
        byte[] rgb888 = new byte[_canvasWidth * _canvasHeight * 3];
        for (int i = 0; i < _canvasWidth * _canvasHeight; i++)
        {
            // Changes the B, G, R, A byte order to R, G, B and drops alpha. Alpha is always 255
            // here because of the opaque black fill.
            rgb888[i * 3] = pixels[i * 4 + 2];
            rgb888[i * 3 + 1] = pixels[i * 4 + 1];
            rgb888[i * 3 + 2] = pixels[i * 4];
        }
        return rgb888;
    }

    private byte[] RenderImagesToPbgra32(IEnumerable<BgImageItem> images)
    {
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // The opaque black fill means uncovered cells composite to black and every pixel comes
            // out fully opaque.
            dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new System.Windows.Rect(0, 0, _canvasWidth, _canvasHeight));
            foreach (var img in images)
            {
                // Missing or unreadable files are skipped, so the other images still render.
                if (string.IsNullOrEmpty(img.Path) || !System.IO.File.Exists(img.Path)) continue;
                try
                {
                    var src = new System.Windows.Media.Imaging.BitmapImage();
                    src.BeginInit();
                    src.UriSource = new Uri(img.Path);
                    // OnLoad reads the whole file at once, so the image file is not kept open
                    // after rendering.
                    src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    src.EndInit();
                    src.Freeze();
                    dc.DrawImage(src, new System.Windows.Rect(img.X, img.Y, src.PixelWidth, src.PixelHeight));
                }
                catch { }
            }
        }
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(_canvasWidth, _canvasHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(dv);
        int stride = _canvasWidth * 4;
        byte[] pixels = new byte[stride * _canvasHeight];
        rtb.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    // ===== 툴바 =====

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Clears only the paint layer and leaves background images in place. The old layer can be
        // restored with undo.
        PushUndoSnapshot();
        _pixelData = new byte[_canvasWidth, _canvasHeight];
        _painted = new bool[_canvasWidth, _canvasHeight];
        _modified = true;
        RenderComposite();
    }

    private void OnExportDat(object sender, RoutedEventArgs e)
    {
        var datData = BuildDatBytes();
        if (datData == null)
        {
            return;
        }
        var dlg = new SaveFileDialog
        {
            Filter = "DAT 파일 (*.dat)|*.dat",
            Title = "DAT 파일 저장",
            InitialDirectory = AppPaths.ImageDir
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Any write error is reported in the catch below, and the window stays open.
            File.WriteAllBytes(dlg.FileName, datData);
            DialogService.Instance.ShowToast("DAT 파일 저장 완료 (" + ColorDepthLabel + ")", ToastType.Success);
            ResultDatPath = dlg.FileName;
            // Set before DialogResult, because assigning DialogResult closes the window and
            // OnWindowClosing must not show the unsaved-changes prompt.
            _isClosing = true;
            DialogResult = true;
        }
        catch (Exception ex) { DialogService.Instance.ShowAlertAsync("저장 실패", ex.Message, AlertType.Error); }
    }

    private byte[]? BuildDatBytes()
    {
        // The depth is re-read for each export so a settings change made while the editor is open
        // takes effect.
        RefreshColorDepthFromSettings();
        WarnIfColorDepthMismatch();

        if (_colorDepthIndex == 1)
        {
            var rgb888 = BuildCompositeRgb888();
            // RGB565 output is two bytes per cell, converted from the full-precision composite.
            var rgb565 = RgbConverter.Rgb888ToRgb565(rgb888);
            // The header is built from the canvas size and the colour format, with different
            // numeric arguments for each depth.
            var headerRgb565 = LegacyDatHeader.Build(_canvasWidth, _canvasHeight, 16, 1, TextImageColorFormat.Rgb565);
            var full = new byte[headerRgb565.Length + rgb565.Length];
            headerRgb565.CopyTo(full, 0);
            rgb565.CopyTo(full, headerRgb565.Length);
            return full;
        }

        var composite = BuildComposite();
        // The DAT is the header followed directly by one RGB332 byte per cell, with no padding.
        if (composite == null) return null;
        var header = LegacyDatHeader.Build(_canvasWidth, _canvasHeight, 3, 1, TextImageColorFormat.Rgb332);
        var raw = new byte[header.Length + composite.Length];
        header.CopyTo(raw, 0);
        composite.CopyTo(raw, header.Length);
        return raw;
    }

    private void OnOpenImage(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "이미지 (*.bmp;*.png;*.jpg)|*.bmp;*.png;*.jpg;*.jpeg",
            Title = "이미지 열기",
            InitialDirectory = AppPaths.ImageDir
        };
        if (dlg.ShowDialog(this) != true) return;
        // 이미지1에 로드 (기존 교체)
        _images[0] = new BgImageItem { Path = dlg.FileName };
        if (_imageCount == 0) { _imageCount = 1; _activeImageIndex = 0; }
        // Later saves write back to this file and name the schedule DAT after it.
        _currentImagePath = dlg.FileName;
        RebuildImageList();
        SelectImage(0);
    }

    private void OnSaveImage(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentImagePath))
        {
            // With no known path, Save works like Save As.
            OnSaveImageAs(sender, e);
            return;
        }
        SaveImageFile(_currentImagePath);
    }

    private void OnSaveImageAs(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "BMP (*.bmp)|*.bmp|PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg",
            Title = "이미지 저장",
            InitialDirectory = AppPaths.ImageDir
        };
        if (dlg.ShowDialog(this) != true) return;
        SaveImageFile(dlg.FileName);
        _currentImagePath = dlg.FileName;
    }

    private void SaveImageFile(string path)
    {
        var composite = BuildComposite();
        if (composite == null) return;
        try
        {
            var bmp = new System.Windows.Media.Imaging.WriteableBitmap(_canvasWidth, _canvasHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            // Each RGB332 cell is expanded to opaque Bgra32 by scaling each field to 0..255.
            var pixels = new byte[_canvasWidth * _canvasHeight * 4];
            for (int i = 0; i < _canvasWidth * _canvasHeight; i++)
            {
                byte v = composite[i];
                // Bits 0-2 go to red, bits 3-5 to green and bits 6-7 to blue. For example, 0xFF
                // gives 7*255/7 = 255 for red and green and 3*255/3 = 255 for blue.
                pixels[i * 4 + 2] = (byte)(((v) & 0x07) * 255 / 7);
                pixels[i * 4 + 1] = (byte)(((v >> 3) & 0x07) * 255 / 7);
                pixels[i * 4 + 0] = (byte)(((v >> 6) & 0x03) * 255 / 3);
                pixels[i * 4 + 3] = 255;
            }
            bmp.WritePixels(new System.Windows.Int32Rect(0, 0, _canvasWidth, _canvasHeight), pixels, _canvasWidth * 4, 0);

            // The encoder is chosen by extension. Anything other than .png or .bmp is written as
            // JPEG.
            System.Windows.Media.Imaging.BitmapEncoder enc = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? new System.Windows.Media.Imaging.PngBitmapEncoder()
                : path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)
                    ? new System.Windows.Media.Imaging.BmpBitmapEncoder()
                    : new System.Windows.Media.Imaging.JpegBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            // FileMode.Create overwrites an existing file.
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Create);
            enc.Save(fs);
            // Reached only after the file is written, so a failed save leaves the window marked as
            // modified.
            _modified = false;
            DialogService.Instance.ShowToast("이미지 저장 완료", ToastType.Success);
        }
        catch (Exception ex) { DialogService.Instance.ShowAlertAsync("저장 실패", ex.Message, AlertType.Error); }
    }

    private void OnApplyToSchedule(object sender, RoutedEventArgs e)
    {
        var datData = BuildDatBytes();
        if (datData == null) { DialogService.Instance.ShowToast("이미지를 추가하세요.", ToastType.Info); return; }

        // The DAT goes into a data folder under the application's base directory. CreateDirectory
        // does nothing if the folder already exists.
        string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        Directory.CreateDirectory(dataDir);
        // Named after the current image file with a .dat extension, or image.dat when none is set.
        // An existing file of the same name is overwritten.
        string imgPath = string.IsNullOrEmpty(_currentImagePath)
            ? Path.Combine(dataDir, "image.dat")
            : Path.Combine(dataDir, Path.GetFileNameWithoutExtension(_currentImagePath) + ".dat");
        try
        {
            File.WriteAllBytes(imgPath, datData);
            ResultDatPath = imgPath;
            _isClosing = true;
            DialogResult = true;
        }
        catch (Exception ex) { DialogService.Instance.ShowAlertAsync("DAT 변환 실패", ex.Message, AlertType.Error); }
    }

    private void OnZoomUp(object sender, RoutedEventArgs e) => SetZoom(_pixelSize + 1);
    private void OnZoomDown(object sender, RoutedEventArgs e) => SetZoom(_pixelSize - 1);

    private void SetZoom(int value)
    {
        // Pixel size is kept between 1 and 10. For example, size 5 gives step 6 and a canvas
        // 96*6+1 = 577 wide.
        _pixelSize = Math.Clamp(value, 1, 10);
        txtZoom.Text = _pixelSize.ToString();
        ImageCanvas.Width = _canvasWidth * Step + Gap;
        ImageCanvas.Height = _canvasHeight * Step + Gap;
        double cw = ImageCanvas.Width, ch = ImageCanvas.Height;
        Width = Math.Max(MinWidth, cw + 80);
        // Zoom leaves 120 pixels below the canvas, more than the 60 used in the constructor, and
        // never shrinks below the window's minimum size.
        Height = Math.Max(MinHeight, 236 + ch + 120);
        RenderComposite();
    }

    // ===== 도구 선택 =====

    private void OnToolMove(object sender, RoutedEventArgs e) => SetToolMode(ToolMode.Move);
    private void OnToolPen(object sender, RoutedEventArgs e) => SetToolMode(ToolMode.Pen);
    private void OnToolEyedropper(object sender, RoutedEventArgs e) => SetToolMode(ToolMode.Eyedropper);

    private void SetToolMode(ToolMode mode)
    {
        _toolMode = mode;
        btnToolMove.IsChecked = mode == ToolMode.Move;
        btnToolPen.IsChecked = mode == ToolMode.Pen;
        btnToolEyedropper.IsChecked = mode == ToolMode.Eyedropper;
        // The cursor gives a visual hint of the tool that OnCanvasMouseDown will use.
        ImageCanvas.Cursor = mode switch
        {
            ToolMode.Move => System.Windows.Input.Cursors.SizeAll,
            ToolMode.Eyedropper => System.Windows.Input.Cursors.Cross,
            _ => System.Windows.Input.Cursors.Pen
        };
    }

    // ===== Undo/Redo =====

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        PerformUndo();
    }

    private void OnRedo(object sender, RoutedEventArgs e)
    {
        PerformRedo();
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Requires Control alone, so Ctrl+Shift+Z and similar combinations are left to other
        // handlers.
        if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }
        if (e.Key == Key.Z)
        {
            PerformUndo();
            // Marked handled so a focused textbox does not also apply its own undo.
            e.Handled = true;
        }
        else if (e.Key == Key.Y)
        {
            PerformRedo();
            e.Handled = true;
        }
    }

    private void PushUndoSnapshot()
    {
        // Records the state before a change. Each caller pushes first and then mutates.
        _undoStack.Push(CaptureSnapshot());
    }

    private ImageEditorSnapshot CaptureSnapshot()
    {
        // Hands over the live arrays. Copying, if any, is left to ImageEditorSnapshot.
        return new ImageEditorSnapshot(_pixelData, _painted, _images, _imageCount, _activeImageIndex);
    }

    private void PerformUndo()
    {
        if (!_undoStack.CanUndo)
        {
            return;
        }
        // Passes the current state along with the pop; the state returned is the one applied.
        var snap = _undoStack.PopUndo(CaptureSnapshot());
        if (snap != null)
        {
            ApplySnapshot(snap);
        }
    }

    private void PerformRedo()
    {
        if (!_undoStack.CanRedo)
        {
            return;
        }
        var snap = _undoStack.PopRedo(CaptureSnapshot());
        if (snap != null)
        {
            ApplySnapshot(snap);
        }
    }

    private void ApplySnapshot(ImageEditorSnapshot snap)
    {
        // CloneOut gives separate arrays, so later edits do not change the stored snapshot.
        var (pixels, painted, images, count, active) = snap.CloneOut();
        _pixelData = pixels;
        _painted = painted;
        for (int i = 0; i < MaxImages; i++)
        {
            // Snapshots with fewer items leave the remaining slots filled with empty placeholders.
            _images[i] = i < images.Length ? images[i] : new BgImageItem();
        }
        _imageCount = count;
        _activeImageIndex = active;
        // Any undo or redo counts as a change, even one that returns to the last saved state.
        _modified = true;
        RebuildImageList();
        if (_activeImageIndex >= 0 && _activeImageIndex < _imageCount)
        {
            SelectImage(_activeImageIndex);
        }
        else
        {
            RenderComposite();
        }
    }

    // ===== 닫기 확인 =====

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Lets the window close for result closes and when nothing changed. Otherwise closing is
        // cancelled and the in-window save prompt is shown.
        if (_isClosing || !_modified) return;
        e.Cancel = true;
        SaveOverlay.Visibility = Visibility.Visible;
    }

    private void OnSaveDialogYes(object sender, RoutedEventArgs e)
    {
        SaveOverlay.Visibility = Visibility.Collapsed;
        OnSaveImage(this, new RoutedEventArgs());
        // If the save failed or the Save As dialog was cancelled, _modified is still true and the
        // window stays open.
        if (_modified) return;
        _isClosing = true;
        _modified = false;
        Close();
    }

    /// <summary>
    /// Discards the changes: the flags are set so the Close call below passes OnWindowClosing
    /// without showing the prompt again.
    /// </summary>
    private void OnSaveDialogNo(object sender, RoutedEventArgs e)
    {
        SaveOverlay.Visibility = Visibility.Collapsed;
        _isClosing = true;
        _modified = false;
        Close();
    }

    private void OnSaveDialogCancel(object sender, RoutedEventArgs e)
    {
        SaveOverlay.Visibility = Visibility.Collapsed;
    }

    private void BuildColorPalette()
    {
        pnlColors.Children.Clear();
        for (int i = 0; i < EditorData.Colors.Length; i++)
        {
            var info = EditorData.Colors[i];
            var col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(info.HexRgb);
            var swatch = new Border
            {
                Width = 20, Height = 20, Margin = new Thickness(2),
                Background = new System.Windows.Media.SolidColorBrush(col),
                BorderThickness = new Thickness(2),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                ToolTip = info.Name, Cursor = System.Windows.Input.Cursors.Hand, Tag = i
            };
            swatch.MouseLeftButtonDown += OnColorClick;
            _colorBorders[i] = swatch;
            pnlColors.Children.Add(swatch);
        }
        UpdateColorSelection();
    }

    private void OnColorClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border b && b.Tag is int idx)
        {
            _selectedColorIndex = idx;
            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(EditorData.Colors[idx].HexRgb);
            // The pen colour is the swatch colour packed to RGB332, so finer colour detail is
            // lost.
            _currentColor = RgbConverter.PackRgb332(c.R, c.G, c.B);
            UpdateColorSelection();
            UpdateCurrentColorSwatch();
        }
    }

    private void UpdateColorSelection()
    {
        // At most one swatch gets the highlight border; all the others are reset to transparent.
        var highlight = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x60, 0xA5, 0xFA));
        for (int i = 0; i < _colorBorders.Length; i++)
            _colorBorders[i].BorderBrush = i == _selectedColorIndex ? highlight : System.Windows.Media.Brushes.Transparent;
    }

    private void UpdateCurrentColorSwatch()
    {
        // Shows the RGB332 colour expanded to full RGB, which is what is actually painted, not the
        // raw palette colour.
        var c = RgbConverter.Rgb332ToRgb888([_currentColor]);
        swatchCurrentColor.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(c[0], c[1], c[2]));
    }

    private static (int w, int h) GetImageSize(string path)
    {
        // Missing paths and unreadable files report 16x16, giving a visible marquee and a drag
        // target for broken entries.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return (16, 16);
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return (bitmap.PixelWidth, bitmap.PixelHeight);
        }
        catch { return (16, 16); }
    }

    /// <summary>
    /// Caps the displayed file name at max characters plus an ellipsis. With max 15, a 20-character
    /// name shows its first 15 characters followed by "...".
    /// </summary>
    private static string Truncate(string s, int max) => string.IsNullOrEmpty(s) ? "" : s.Length > max ? s.Substring(0, max) + "..." : s;
}
