/*
 * Implements a window for drawing small multi-frame animations pixel by pixel and for reading and
 * writing them as GIF files through ImageMagick. Each frame keeps its own RGB332 pixel grid and
 * delay. The frame being edited lives in a separate working grid: mouse strokes change that grid,
 * and it is copied back into its frame on mouse release and before thumbnail switches, reordering,
 * playback and saving. A timeline of thumbnails mirrors the frame list by index. Playback cycles
 * through the stored frames on a timer without touching the working grid. A modified flag decides
 * whether new, open and close first ask through in-window overlays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DibdProtocol.Image;
using DibdProtocol.Model;
using ImageMagick;
using Microsoft.Win32;

namespace DalnoDex.Desktop.Views
{
    /// <summary>
    /// GIF 애니메이션 편집기.
    ///
    /// 기능:
    ///   - 캔버스에서 픽셀 직접 편집 (마우스 드래그 연속 그리기)
    ///   - 프레임 타임라인으로 프레임 관리 (추가/복제/삭제/순서이동)
    ///   - 프레임별 딜레이 설정 (ms)
    ///   - GIF 파일 열기/저장 (ImageMagick.NET)
    ///   - 재생 모드 (딜레이 기반 자동 프레임 전환)
    ///   - 캔버스 크기: 생성자 인자 (기본 96x32)
    ///   - 색상 팔레트: RGB332 기반
    /// </summary>
    public partial class GifEditorWindow : Window
    {
        // ── 상수 ──────────────────────────────────────────
        private const int Gap = 1;
        /// <summary>
        /// Distance between the starts of neighbouring cells on the canvas, in device-independent
        /// units. With the default pixel size 3 it is 4, so a 96x32 grid takes 96*4+1 = 385 by
        /// 32*4+1 = 129, counting the closing gap.
        /// </summary>
        private int Step => _pixelSize + Gap;

        // ── 필드 ──────────────────────────────────────────
        private readonly int _canvasWidth;
        /// <summary>
        /// Width and height are fixed for the window's lifetime. Every pixel array, thumbnail and
        /// GIF frame is created at exactly this size, which is what lets Array.Copy move whole
        /// frames between arrays.
        /// </summary>
        private readonly int _canvasHeight;
        private readonly LogService? _logService;

        /// <summary>
        /// Zoom level, kept between 1 and 10 by SetZoom.
        /// </summary>
        private int _pixelSize = 3;
        private bool _modified;
        private bool _isLoading; // 프로그래밍적 변경 시 true
        /// <summary>
        /// Working copy indexed [x, y], separate from the frame's own array. Strokes change only
        /// this copy until SaveCurrentToFrame copies it into _frames[_currentIndex].
        /// </summary>
        private byte[,] _pixelData;           // 2D RGB332 배열 (현재 편집 중인 프레임)
        /// <summary>
        /// Ordered animation frames. After the constructor, OnNewGif or LoadGifFile finish, the
        /// list holds at least one frame, and OnRemoveFrame refuses to drop the last one.
        /// </summary>
        private readonly List<GifFrame> _frames = new();
        /// <summary>
        /// Index of the frame shown in the working grid. It is -1 only while the list is being
        /// rebuilt, which turns SaveCurrentToFrame into a no-op.
        /// </summary>
        private int _currentIndex = -1;
        private string _currentGifPath = "";
        private bool _isDrawing;
        private int _selectedColorIndex = 7; // 흰색
        /// <summary>
        /// Non-null only while playback runs; StopPlayback and OnClosed stop it and set it back to
        /// null.
        /// </summary>
        private DispatcherTimer? _playTimer;
        /// <summary>
        /// Frame shown by playback, kept apart from _currentIndex so that stopping returns to the
        /// edited frame.
        /// </summary>
        private int _playFrameIndex;
        /// <summary>
        /// Set by the save overlay's Yes and No paths so that the following Close() passes
        /// OnWindowClosing without prompting again.
        /// </summary>
        private bool _isClosing;

        /// <summary>
        /// One swatch per palette entry, in the same order as EditorData.Colors, so that a swatch's
        /// array index, its Tag and _selectedColorIndex all name the same colour.
        /// </summary>
        private readonly Border[] _colorBorders = new Border[EditorData.Colors.Length];

        // ── ConfirmDialog / Toast ──────────────────────────
        private System.Threading.Tasks.TaskCompletionSource<bool>? _confirmTcs;
        /// <summary>
        /// The toast currently counting down. It is replaced on every toast so that an older
        /// countdown cannot hide a newer message early.
        /// </summary>
        private DispatcherTimer? _toastTimer;

        // ── 생성자 ────────────────────────────────────────
        public GifEditorWindow(LogService? logService = null, int canvasWidth = 96, int canvasHeight = 32)
        {
            // A zero or negative size falls back to the 96x32 default.
            _canvasWidth = canvasWidth > 0 ? canvasWidth : 96;
            _canvasHeight = canvasHeight > 0 ? canvasHeight : 32;
            _isLoading = true;
            InitializeComponent();
            _logService = logService;
            _pixelData = new byte[_canvasWidth, _canvasHeight];

            // Order matters: the canvas is sized and the palette built before AddNewFrame, because
            // AddNewFrame loads the new frame into the canvas, the delay box and the timeline.
            InitCanvas();
            BuildColorPalette();
            AddNewFrame(clear: true);
            // AddNewFrame marks the document modified, so the flag is reset here and an untouched
            // new window closes without asking.
            _modified = false;
            _isLoading = false;

            // Renders again and fills the delay box once the window has loaded.
            Loaded += (_, _) =>
            {
                RenderCurrent();
                UpdateDelayField();
            };
        }

        // ============================================================
        // 캔버스 초기화
        // ============================================================
        private void InitCanvas()
        {
            // Each cell takes Step units and one more Gap closes the last row and column.
            ImageCanvas.Width = _canvasWidth * Step + Gap;
            ImageCanvas.Height = _canvasHeight * Step + Gap;
            ImageCanvas.Background = Brushes.Black;
        }

        // ============================================================
        // 프레임 관리
        // ============================================================
        private void SaveCurrentToFrame()
        {
            // Does nothing while no frame is current, for example during rebuilds when
            // _currentIndex is -1.
            if (_currentIndex < 0 || _currentIndex >= _frames.Count) return;
            // A fresh array is stored so that the frame and the working grid never share storage.
            // Array.Copy copies a multidimensional array as one flat run of Length elements.
            var copy = new byte[_canvasWidth, _canvasHeight];
            Array.Copy(_pixelData, copy, _pixelData.Length);
            _frames[_currentIndex].Pixels = copy;
        }

        /// <summary>
        /// Makes the frame at index current: copies its pixels into a new working grid, then
        /// refreshes the canvas, the delay box and the timeline highlight. It does not save the
        /// previous frame, so callers that must keep edits call SaveCurrentToFrame first. An
        /// out-of-range index is ignored.
        /// </summary>
        private void LoadFrameToCurrent(int index)
        {
            if (index < 0 || index >= _frames.Count) return;
            _currentIndex = index;
            var f = _frames[index];
            _pixelData = new byte[_canvasWidth, _canvasHeight];
            Array.Copy(f.Pixels, _pixelData, f.Pixels.Length);
            RenderCurrent();
            UpdateDelayField();
            UpdateFrameSelection();
        }

        // ============================================================
        // 캔버스 렌더링
        // ============================================================
        private void RenderCurrent()
        {
            // Guards against calls made before the XAML-named canvas exists.
            if (ImageCanvas == null) return;
            var flat = Flatten2D(_pixelData);
            LedRenderer.RenderRgb332Fit(ImageCanvas, _canvasWidth, _canvasHeight, flat, 0);
        }

        // 2D 배열 → 1D byte[] (1D 렌더러용)
        private byte[] Flatten2D(byte[,] src)
        {
            // Turns column-major [x, y] storage into row-major order. With width 96, pixel (5, 2)
            // lands at 2*96+5 = 197.
            var result = new byte[_canvasWidth * _canvasHeight];
            for (int y = 0; y < _canvasHeight; y++)
                for (int x = 0; x < _canvasWidth; x++)
                    result[y * _canvasWidth + x] = src[x, y];
            return result;
        }

        // ============================================================
        // 캔버스 마우스 이벤트
        // ============================================================
        private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Paints the cell under the pointer right away, so a single click without movement
            // still draws.
            _isDrawing = true;
            PaintPixel(e.GetPosition(ImageCanvas));
            // Capturing the mouse keeps move and up events coming to the canvas when the pointer
            // leaves it, so the stroke ends cleanly.
            Mouse.Capture(ImageCanvas);
        }

        /// <summary>
        /// Keeps painting while a stroke is active and the left button is still held. Positions
        /// outside the grid are dropped by PaintPixel.
        /// </summary>
        private void OnCanvasMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDrawing || e.LeftButton != MouseButtonState.Pressed) return;
            PaintPixel(e.GetPosition(ImageCanvas));
        }

        /// <summary>
        /// Ends the stroke, commits the working grid into its frame and redraws only that frame's
        /// thumbnail.
        /// </summary>
        private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDrawing) return;
            _isDrawing = false;
            Mouse.Capture(null);
            SaveCurrentToFrame();
            UpdateFrameThumbnail(_currentIndex);
        }

        /// <summary>
        /// Maps a canvas point to a cell by dividing by Step and truncating. At the default Step of
        /// 4, point (10, 7) hits cell (2, 1). It stores the selected palette colour, packed to
        /// RGB332, into the working grid and redraws, but it does not save into the frame.
        /// </summary>
        private void PaintPixel(Point pos)
        {
            int step = Step;
            int x = (int)(pos.X / step);
            int y = (int)(pos.Y / step);
            // Points beyond the grid's right or bottom edge are ignored.
            if (x < 0 || x >= _canvasWidth || y < 0 || y >= _canvasHeight) return;

            // 편집기는 선택된 팔레트 색상의 실제 RGB값(hexRGB)을 RGB332로 변환하여 저장
            var selectedColor = (Color)ColorConverter.ConvertFromString(EditorData.Colors[_selectedColorIndex].HexRgb);
            _pixelData[x, y] = ToRgb332(selectedColor.R, selectedColor.G, selectedColor.B);
            _modified = true;
            RenderCurrent();
        }

        // ============================================================
        // 색상 팔레트
        // ============================================================
        private void BuildColorPalette()
        {
            // Clears the panel first so that the panel and _colorBorders stay one to one.
            pnlColors.Children.Clear();
            for (int i = 0; i < EditorData.Colors.Length; i++)
            {
                var entry = EditorData.Colors[i];
                var color = (Color)ColorConverter.ConvertFromString(entry.HexRgb);

                var border = new Border
                {
                    Width = 22, Height = 22,
                    Margin = new Thickness(2),
                    Background = new SolidColorBrush(color),
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Transparent,
                    ToolTip = entry.Name,
                    Cursor = Cursors.Hand,
                    Tag = i
                };
                // The handler reads the colour index back from Tag.
                border.MouseLeftButtonDown += OnColorClick;
                _colorBorders[i] = border;
                pnlColors.Children.Add(border);
            }
            // Shows the initial selection, index 7 unless it was changed earlier.
            UpdateColorSelection();
        }

        private void OnColorClick(object sender, MouseButtonEventArgs e)
        {
            // Ignores senders that are not palette swatches carrying an int Tag.
            if (sender is not Border border || border.Tag is not int idx) return;
            _selectedColorIndex = idx;
            UpdateColorSelection();
        }

        private void UpdateColorSelection()
        {
            // The selected swatch gets a blue border. The others keep the same 2-unit thickness
            // with a transparent brush, so selection does not shift the layout.
            var selBrush = new SolidColorBrush(Color.FromRgb(96, 165, 250));
            for (int i = 0; i < _colorBorders.Length; i++)
                _colorBorders[i].BorderBrush = i == _selectedColorIndex ? selBrush : Brushes.Transparent;
        }

        // ============================================================
        // 프레임 추가/복제/삭제/이동
        // ============================================================
        private void AddNewFrame(bool clear)
        {
            // Commits the current frame first so that edits are not lost when the new frame
            // becomes current.
            SaveCurrentToFrame();
            var frame = new GifFrame();
            frame.Pixels = new byte[_canvasWidth, _canvasHeight];
            frame.DelayMs = 100;

            // Duplicating copies the current frame's pixels and delay. A plain add keeps a zeroed
            // grid and 100 ms.
            if (!clear && _currentIndex >= 0 && _currentIndex < _frames.Count)
            {
                Array.Copy(_frames[_currentIndex].Pixels, frame.Pixels, frame.Pixels.Length);
                frame.DelayMs = _frames[_currentIndex].DelayMs;
            }

            // New and duplicated frames are always appended at the end of the list, not inserted
            // after the current frame.
            _frames.Add(frame);
            _modified = true;
            LoadFrameToCurrent(_frames.Count - 1);
            RebuildFrameTimeline();
        }

        private void OnAddFrame(object sender, RoutedEventArgs e) => AddNewFrame(clear: true);
        private void OnDuplicateFrame(object sender, RoutedEventArgs e) => AddNewFrame(clear: false);

        /// <summary>
        /// Removes the current frame; a lone frame is kept and the user gets a toast instead.
        /// </summary>
        private void OnRemoveFrame(object sender, RoutedEventArgs e)
        {
            if (_frames.Count <= 1)
            {
                ShowLocalToast("마지막 프레임은 삭제할 수 없습니다.", ToastType.Info);
                return;
            }
            if (_currentIndex < 0 || _currentIndex >= _frames.Count) return;
            // The removed frame is not saved first, because its edits go away with it.
            _frames.RemoveAt(_currentIndex);
            // Removing the last frame moves selection to the new last frame: with 3 frames,
            // removing index 2 selects index 1. Otherwise the same index now holds the following
            // frame.
            if (_currentIndex >= _frames.Count) _currentIndex = _frames.Count - 1;
            LoadFrameToCurrent(_currentIndex);
            RebuildFrameTimeline();
            _modified = true;
        }

        /// <summary>
        /// Swaps the current frame with its left neighbour and keeps it selected at its new
        /// position.
        /// </summary>
        private void OnMoveFrameLeft(object sender, RoutedEventArgs e)
        {
            if (_currentIndex <= 0) return;
            // Saving before the swap makes the moved frame carry the latest edits.
            SaveCurrentToFrame();
            (_frames[_currentIndex], _frames[_currentIndex - 1]) = (_frames[_currentIndex - 1], _frames[_currentIndex]);
            // Selection follows the moved frame.
            _currentIndex--;
            LoadFrameToCurrent(_currentIndex);
            RebuildFrameTimeline();
            _modified = true;
        }

        /// <summary>
        /// Mirror of OnMoveFrameLeft; the last frame cannot move right.
        /// </summary>
        private void OnMoveFrameRight(object sender, RoutedEventArgs e)
        {
            if (_currentIndex >= _frames.Count - 1) return;
            SaveCurrentToFrame();
            (_frames[_currentIndex], _frames[_currentIndex + 1]) = (_frames[_currentIndex + 1], _frames[_currentIndex]);
            _currentIndex++;
            LoadFrameToCurrent(_currentIndex);
            RebuildFrameTimeline();
            _modified = true;
        }

        // ============================================================
        // 프레임 타임라인 UI
        // ============================================================
        private void RebuildFrameTimeline()
        {
            // Rebuilds the whole strip. Every entry is a StackPanel holding the thumbnail Border
            // at child 0 and the delay TextBlock at child 1, and UpdateFrameThumbnail,
            // UpdateFrameSelection and OnDelayChanged find them by that layout and by panel index.
            pnlFrames.Children.Clear();
            for (int i = 0; i < _frames.Count; i++)
            {
                // A per-iteration copy is needed because a C# for-loop variable is shared by all
                // iterations, and the click lambda would otherwise see the final count.
                int idx = i;
                var frame = _frames[i];

                var container = new StackPanel { Margin = new Thickness(4, 2, 4, 2) };
                var border = new Border
                {
                    Width = 80, Height = 48,
                    BorderBrush = i == _currentIndex
                        ? new SolidColorBrush(Color.FromRgb(96, 165, 250))
                        : new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                    BorderThickness = new Thickness(i == _currentIndex ? 2 : 1),
                    Background = Brushes.Black,
                    Cursor = Cursors.Hand,
                    Tag = idx
                };

                // 썸네일 렌더
                var thumb = BuildFrameThumbnail(frame);
                var img = new Image { Stretch = Stretch.Uniform, Source = thumb };
                border.Child = img;

                // Clicking a thumbnail first commits the frame being edited and then switches to
                // the clicked frame.
                border.MouseLeftButtonDown += (_, _) =>
                {
                    SaveCurrentToFrame();
                    LoadFrameToCurrent(idx);
                };

                container.Children.Add(border);

                // 딜레이 정보
                var lbl = new TextBlock
                {
                    Text = $"#{i + 1}  {frame.DelayMs}ms",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 10,
                    Foreground = (System.Windows.Media.Brush)FindResource("Text.Secondary")
                };
                container.Children.Add(lbl);
                pnlFrames.Children.Add(container);
            }
        }

        /// <summary>
        /// Draws a frame into a Bgra32 bitmap with one bitmap pixel per grid cell; the Image scales
        /// it into the 80x48 border.
        /// </summary>
        private BitmapSource BuildFrameThumbnail(GifFrame frame)
        {
            var wb = new WriteableBitmap(_canvasWidth, _canvasHeight, 96, 96, PixelFormats.Bgra32, null);
            var pixels = new byte[_canvasWidth * _canvasHeight * 4];
            for (int y = 0; y < _canvasHeight; y++)
                for (int x = 0; x < _canvasWidth; x++)
                {
                    var px = frame.Pixels[x, y];
                    // Decodes red from bits 0–2, green from bits 3–5 and blue from bits 6–7, each
                    // scaled to 0–255. For 0x05, red = 5*255/7 = 182, and green and blue are 0;
                    // 0xFF gives 255, 255, 255.
                    byte r = (byte)((px & 0x07) * 255 / 7);
                    byte g = (byte)(((px >> 3) & 0x07) * 255 / 7);
                    byte b = (byte)(((px >> 6) & 0x03) * 255 / 3);
                    // Four bytes per pixel in row-major order, written as B, G, R, A, which
                    // matches Bgra32.
                    int off = (y * _canvasWidth + x) * 4;
                    pixels[off + 0] = b;
                    pixels[off + 1] = g;
                    pixels[off + 2] = r;
                    pixels[off + 3] = 255;
                }
            // The stride is one row of 4-byte pixels.
            wb.WritePixels(new Int32Rect(0, 0, _canvasWidth, _canvasHeight), pixels, _canvasWidth * 4, 0);
            // A frozen bitmap can no longer change, which lets WPF share it without change
            // tracking.
            wb.Freeze();
            return wb;
        }

        /// <summary>
        /// Replaces one thumbnail without rebuilding the strip. It returns quietly if the strip has
        /// fewer entries than index, for example before the first rebuild.
        /// </summary>
        private void UpdateFrameThumbnail(int index)
        {
            if (index < 0 || index >= _frames.Count) return;
            if (pnlFrames.Children.Count <= index) return;
            if (pnlFrames.Children[index] is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is Border b && b.Child is Image img)
                img.Source = BuildFrameThumbnail(_frames[index]);
        }

        /// <summary>
        /// Moves the highlight to _currentIndex without rebuilding, using the same colours and
        /// thicknesses as RebuildFrameTimeline.
        /// </summary>
        private void UpdateFrameSelection()
        {
            for (int i = 0; i < pnlFrames.Children.Count; i++)
            {
                if (pnlFrames.Children[i] is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is Border b)
                {
                    b.BorderBrush = i == _currentIndex
                        ? new SolidColorBrush(Color.FromRgb(96, 165, 250))
                        : new SolidColorBrush(Color.FromRgb(80, 80, 80));
                    b.BorderThickness = new Thickness(i == _currentIndex ? 2 : 1);
                }
            }
        }

        // ============================================================
        // 딜레이 필드
        // ============================================================
        private void UpdateDelayField()
        {
            // Ignored when no frame is current.
            if (_currentIndex < 0 || _currentIndex >= _frames.Count) return;
            // Raising _isLoading keeps OnDelayChanged from treating this programmatic text change
            // as a user edit.
            _isLoading = true;
            txtDelay.Text = _frames[_currentIndex].DelayMs.ToString();
            _isLoading = false;
        }

        /// <summary>
        /// Applies a typed delay to the current frame as the text changes.
        /// </summary>
        private void OnDelayChanged(object sender, TextChangedEventArgs e)
        {
            // Skips changes made by UpdateDelayField or during construction.
            if (_isLoading) return;
            if (_currentIndex < 0 || _currentIndex >= _frames.Count) return;
            // Only whole numbers of at least 10 ms are stored. Other input, such as "5" or "abc",
            // leaves the frame's delay as it was while the box keeps the typed text.
            if (int.TryParse(txtDelay.Text, out int ms) && ms >= 10)
            {
                _frames[_currentIndex].DelayMs = ms;
                _modified = true;
                // 타임라인의 딜레이 텍스트만 갱신 (전체 리빌드 없이)
                if (pnlFrames.Children.Count > _currentIndex &&
                    pnlFrames.Children[_currentIndex] is StackPanel sp &&
                    sp.Children.Count > 1 && sp.Children[1] is TextBlock lbl)
                {
                    lbl.Text = $"#{_currentIndex + 1}  {ms}ms";
                }
            }
        }

        // ============================================================
        // 재생
        // ============================================================
        private void OnPlayToggle(object sender, RoutedEventArgs e)
        {
            // The same button starts and stops playback, depending on whether the timer is
            // running.
            if (_playTimer?.IsEnabled == true) { StopPlayback(); return; }
            // Playing a single frame would show nothing new, so at least two frames are required.
            if (_frames.Count < 2) { ShowLocalToast("프레임이 2개 이상 필요합니다.", ToastType.Info); return; }

            // Commits the working grid so that playback shows the latest edits of the current
            // frame.
            SaveCurrentToFrame();
            btnPlay.Content = "⏸ 정지";
            _playFrameIndex = 0;
            PlayRenderFrame(_playFrameIndex);

            // The first interval is frame 0's own delay, since frame 0 has just been drawn.
            _playTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_frames[0].DelayMs) };
            _playTimer.Tick += OnPlayTick;
            _playTimer.Start();
        }

        /// <summary>
        /// Advances to the next frame, wrapping at the end: with 3 frames, index 2 goes to (2+1)%3
        /// = 0. The timer interval is then set to that frame's delay, so each frame stays up for
        /// its own delay.
        /// </summary>
        private void OnPlayTick(object? sender, EventArgs e)
        {
            // Frames are read at tick time, so delay edits made during playback take effect when
            // that frame next comes up.
            _playFrameIndex = (_playFrameIndex + 1) % _frames.Count;
            _playTimer!.Interval = TimeSpan.FromMilliseconds(_frames[_playFrameIndex].DelayMs);
            PlayRenderFrame(_playFrameIndex);
        }

        /// <summary>
        /// Draws a stored frame directly without changing _pixelData or _currentIndex.
        /// </summary>
        private void PlayRenderFrame(int idx)
        {
            // 재생 중에는 현재 작업 프레임을 건드리지 않고 사본만 렌더
            var frame = _frames[idx];
            var flat = Flatten2D(frame.Pixels);
            LedRenderer.RenderRgb332Fit(ImageCanvas, _canvasWidth, _canvasHeight, flat, 0);
        }

        /// <summary>
        /// Stops the timer, restores the button label and shows the edited frame again. It also
        /// runs when nothing is playing, in which case it just reloads the current frame from its
        /// stored copy.
        /// </summary>
        private void StopPlayback()
        {
            // The timer may be null when playback was never started.
            _playTimer?.Stop();
            _playTimer = null;
            btnPlay.Content = "▶ 재생";
            // 재생 중 사본만 렌더했으므로, 현재 편집본을 다시 표시
            LoadFrameToCurrent(_currentIndex);
        }

        // ============================================================
        // 파일 열기 / 저장
        // ============================================================
        private async void OnNewGif(object sender, RoutedEventArgs e)
        {
            // The document changes only after the user confirms that unsaved changes may be
            // dropped.
            if (_modified && !await ConfirmDiscardAsync()) return;
            // Stopping playback before the list is cleared keeps the timer from reading frames
            // that no longer exist.
            StopPlayback();
            _frames.Clear();
            _currentIndex = -1;
            _currentGifPath = "";
            _modified = false;
            // A blank working grid and an index of -1 make AddNewFrame skip saving and start from
            // one empty frame.
            _pixelData = new byte[_canvasWidth, _canvasHeight];
            AddNewFrame(clear: true);
            UpdateTitle();
        }

        private async void OnOpenGif(object sender, RoutedEventArgs e)
        {
            // Asks before the open dialog; cancelling the file dialog afterwards changes nothing
            // else.
            if (_modified && !await ConfirmDiscardAsync()) return;
            // Playback is stopped before the frame list can be replaced.
            StopPlayback();
            var dlg = new OpenFileDialog
            {
                Filter = "GIF 파일 (*.gif)|*.gif",
                Title = "GIF 파일 열기",
                InitialDirectory = AppPaths.VideoDir
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // Reading the file comes first; the path and clean state are recorded only if
                // loading returns without throwing.
                LoadGifFile(dlg.FileName);
                _currentGifPath = dlg.FileName;
                _modified = false;
                UpdateTitle();
            }
            catch (Exception ex)
            {
                _ = ShowLocalAlertAsync("GIF 열기 실패", ex.Message);
            }
        }

        private void OnSaveGif(object sender, RoutedEventArgs e)
        {
            // A document with no file yet goes through Save As so that a path can be chosen.
            if (string.IsNullOrEmpty(_currentGifPath)) { OnSaveGifAs(sender, e); return; }
            SaveGifFile(_currentGifPath);
        }

        /// <summary>
        /// Asks for a path, defaulting to the current file name or "animation.gif", saves there and
        /// then remembers the path for later plain saves.
        /// </summary>
        private void OnSaveGifAs(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "GIF 파일 (*.gif)|*.gif",
                Title = "GIF 파일 저장",
                FileName = string.IsNullOrEmpty(_currentGifPath) ? "animation.gif" : System.IO.Path.GetFileName(_currentGifPath),
                InitialDirectory = AppPaths.VideoDir
            };
            if (dlg.ShowDialog(this) != true) return;
            SaveGifFile(dlg.FileName);
            _currentGifPath = dlg.FileName;
            UpdateTitle();
        }

        // ============================================================
        // GIF 파일 I/O (ImageMagick.NET)
        // ============================================================
        private void LoadGifFile(string path)
        {
            // The file is read and coalesced before the current frames are cleared, so a file that
            // cannot be opened leaves the existing animation in place.
            using var collection = new MagickImageCollection(path);
            // Coalescing turns each GIF frame into a full composited image, so partial-update
            // frames become whole pictures.
            collection.Coalesce();
            // With the index at -1, a later AddNewFrame for an empty file will not save into a
            // frame from the old list.
            _frames.Clear();
            _currentIndex = -1;

            foreach (var img in collection)
            {
                // Scales each frame to fit inside the canvas while keeping its aspect ratio.
                img.Resize(new MagickGeometry((uint)_canvasWidth, (uint)_canvasHeight) { IgnoreAspectRatio = false });
                // Pads to the exact canvas size, centred on black. A 192x32 source becomes 96x16
                // and then 96x32 with 8 black rows above and below.
                img.Extent((uint)_canvasWidth, (uint)_canvasHeight, Gravity.Center, MagickColors.Black);

                // GIF delays count hundredths of a second, so a delay of 5 becomes 50 ms.
                int delayMs = (int)img.AnimationDelay * 10;
                // Zero delays, and any other result below 10 ms, fall back to 100 ms, which
                // matches the 10 ms minimum of the delay box.
                if (delayMs < 10) delayMs = 100;

                var frame = new GifFrame
                {
                    Pixels = new byte[_canvasWidth, _canvasHeight],
                    DelayMs = delayMs
                };

                // Requests three bytes per pixel in R, G, B order, row-major, which the loop below
                // indexes as (y*width + x)*3.
                byte[]? pixelData = img.GetPixels().ToByteArray(PixelMapping.RGB);
                // If no pixel bytes come back, the frame keeps its zeroed grid.
                if (pixelData != null)
                {
                    for (int y = 0; y < _canvasHeight; y++)
                        for (int x = 0; x < _canvasWidth; x++)
                        {
                            int off = (y * _canvasWidth + x) * 3;
                            frame.Pixels[x, y] = ToRgb332(pixelData[off], pixelData[off + 1], pixelData[off + 2]);
                        }
                }
                _frames.Add(frame);
            }

            // A file with no frames still leaves one blank frame, so the list never ends up empty.
            if (_frames.Count == 0) { AddNewFrame(clear: true); return; }
            _currentIndex = 0;
            LoadFrameToCurrent(0);
            RebuildFrameTimeline();
        }

        private void SaveGifFile(string path)
        {
            // Commits the working grid so the saved file includes edits made since the last mouse
            // release.
            SaveCurrentToFrame();
            try
            {
                using var collection = new MagickImageCollection();
                foreach (var frame in _frames)
                {
                    // Rebuilds an 8-bit-per-channel RGB buffer from each RGB332 frame, using the
                    // same bit layout and scaling as BuildFrameThumbnail.
                    byte[] pixelData = new byte[_canvasWidth * _canvasHeight * 3];
                    for (int y = 0; y < _canvasHeight; y++)
                        for (int x = 0; x < _canvasWidth; x++)
                        {
                            byte rgb = frame.Pixels[x, y];
                            byte r = (byte)((rgb & 0x07) * 255 / 7);
                            byte g = (byte)(((rgb >> 3) & 0x07) * 255 / 7);
                            byte b = (byte)(((rgb >> 6) & 0x03) * 255 / 3);
                            int off = (y * _canvasWidth + x) * 3;
                            pixelData[off] = r; pixelData[off + 1] = g; pixelData[off + 2] = b;
                        }

                    // Char storage means one byte per channel, and the buffer is read as width x
                    // height RGB pixels.
                    var readSettings = new PixelReadSettings((uint)_canvasWidth, (uint)_canvasHeight, StorageType.Char, PixelMapping.RGB);
                    // Delays are written back in hundredths of a second and truncated: 100 ms
                    // becomes 10 and 155 ms becomes 15. The Math.Max keeps at least 1.
                    var magickImg = new MagickImage(pixelData, readSettings)
                    {
                        AnimationDelay = (uint)Math.Max(1, frame.DelayMs / 10),
                        GifDisposeMethod = GifDisposeMethod.None
                    };
                    collection.Add(magickImg);
                }

                // The loop count is set on the first image only; the list always has at least one
                // frame here.
                if (collection.Count > 0)
                    collection[0].AnimationIterations = 0; // 0 = infinite

                // Optimize lets ImageMagick shrink later frames before writing.
                collection.Optimize();
                collection.Write(path, MagickFormat.Gif);
                _modified = false;
                ShowLocalToast("GIF 저장 완료", ToastType.Success);
            }
            catch (Exception ex) { _ = ShowLocalAlertAsync("GIF 저장 실패", ex.Message); }
        }

        // ============================================================
        // 픽셀 크기(줌) 조절
        // ============================================================
        private void OnZoomUp(object sender, RoutedEventArgs e) => SetZoom(_pixelSize + 1);
        /// <summary>
        /// Zoom steps by one pixel size in either direction; SetZoom enforces the limits.
        /// </summary>
        private void OnZoomDown(object sender, RoutedEventArgs e) => SetZoom(_pixelSize - 1);

        /// <summary>
        /// Clamps the pixel size to 1–10, resizes the canvas to match the new Step and grows the
        /// window around it. At zoom 5, Step is 6, the canvas is 96*6+1 = 577 wide and the window
        /// at least 657, never below its minimum size.
        /// </summary>
        private void SetZoom(int value)
        {
            _pixelSize = Math.Clamp(value, 1, 10);
            txtZoom.Text = _pixelSize.ToString();
            ImageCanvas.Width = _canvasWidth * Step + Gap;
            ImageCanvas.Height = _canvasHeight * Step + Gap;
            double w = ImageCanvas.Width, h = ImageCanvas.Height;
            Width = Math.Max(MinWidth, w + 80);
            Height = Math.Max(MinHeight, h + 300);
            RenderCurrent();
        }

        /// <summary>
        /// Blanks the current frame and commits it immediately, unlike a brush stroke, which is
        /// committed only on mouse release.
        /// </summary>
        private void OnClear(object sender, RoutedEventArgs e)
        {
            // The new array must exist before SaveCurrentToFrame copies it into the frame.
            _pixelData = new byte[_canvasWidth, _canvasHeight];
            SaveCurrentToFrame();
            UpdateFrameThumbnail(_currentIndex);
            _modified = true;
            RenderCurrent();
        }

        /// <summary>
        /// Intercepts closing so unsaved work can be saved through the overlay.
        /// </summary>
        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Playback always stops first, so the timer stops drawing while the window closes or
            // waits for an answer.
            StopPlayback();
            // A close started by the overlay buttons goes through without asking again.
            if (_isClosing) return;
            if (_modified)
            {
                // The close is cancelled and the Yes, No and Cancel overlay takes over the
                // decision.
                e.Cancel = true;
                SaveOverlay.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Stops the timer directly without calling StopPlayback, which would reload frames into a
        /// window that has already closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _playTimer?.Stop();
            _playTimer = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// Saves, then closes only if saving cleared the modified flag. A failed save or a
        /// cancelled Save As dialog leaves the flag set and the window open.
        /// </summary>
        private void OnSaveDialogYes(object sender, RoutedEventArgs e)
        {
            SaveOverlay.Visibility = Visibility.Collapsed;
            OnSaveGif(this, new RoutedEventArgs());
            if (!_modified) { _isClosing = true; Close(); }
        }

        /// <summary>
        /// Discards changes: clearing the flag and setting _isClosing let Close() pass
        /// OnWindowClosing.
        /// </summary>
        private void OnSaveDialogNo(object sender, RoutedEventArgs e)
        {
            SaveOverlay.Visibility = Visibility.Collapsed;
            _isClosing = true;
            _modified = false;
            Close();
        }

        /// <summary>
        /// Hides the overlay and keeps the window open; the close was already cancelled in
        /// OnWindowClosing.
        /// </summary>
        private void OnSaveDialogCancel(object sender, RoutedEventArgs e)
        {
            SaveOverlay.Visibility = Visibility.Collapsed;
        }

        // ============================================================
        // 로컬 ConfirmDialog
        // ============================================================
        private Task<bool> ConfirmDiscardAsync() =>
            ShowLocalConfirmAsync("확인", "변경사항이 저장되지 않았습니다. 계속하시겠습니까?", "계속", "취소");

        /// <summary>
        /// Shows the shared in-window confirm overlay and returns a task that OnConfirmDialogOk
        /// completes with true and OnConfirmDialogCancel with false.
        /// </summary>
        private Task<bool> ShowLocalConfirmAsync(string title, string message, string okText = "확인", string? cancelText = "취소")
        {
            // Any earlier prompt still waiting is answered false first, so its awaiting caller
            // does not hang forever.
            _confirmTcs?.TrySetResult(false);
            _confirmTcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            ConfirmTitle.Text = title;
            ConfirmMessage.Text = message;
            ConfirmOkBtn.Content = okText;
            // A null cancelText hides the Cancel button, turning the overlay into a one-button
            // alert.
            if (cancelText == null) ConfirmCancelBtn.Visibility = Visibility.Collapsed;
            else { ConfirmCancelBtn.Visibility = Visibility.Visible; ConfirmCancelBtn.Content = cancelText; }
            ConfirmOverlay.Visibility = Visibility.Visible;
            // The caller awaits this task; nothing completes it until one of the overlay buttons
            // is clicked.
            return _confirmTcs.Task;
        }

        /// <summary>
        /// One-button alert built on the confirm overlay; callers ignore the result.
        /// </summary>
        private Task ShowLocalAlertAsync(string title, string message) =>
            ShowLocalConfirmAsync(title, message, "확인", null);

        /// <summary>
        /// Hides the overlay, completes the pending prompt with true and forgets it.
        /// </summary>
        private void OnConfirmDialogOk(object sender, RoutedEventArgs e)
        {
            ConfirmOverlay.Visibility = Visibility.Collapsed;
            _confirmTcs?.TrySetResult(true);
            _confirmTcs = null;
        }

        /// <summary>
        /// Hides the overlay, completes the pending prompt with false and forgets it.
        /// </summary>
        private void OnConfirmDialogCancel(object sender, RoutedEventArgs e)
        {
            ConfirmOverlay.Visibility = Visibility.Collapsed;
            _confirmTcs?.TrySetResult(false);
            _confirmTcs = null;
        }

        // ============================================================
        // 로컬 Toast (3초 후 자동 닫힘)
        // ============================================================
        private void ShowLocalToast(string message, ToastType type = ToastType.Info)
        {
            // Shows a message whose colour depends on type; Info and any other value use the
            // theme's Text.Primary brush.
            ToastText.Text = message;
            ToastText.Foreground = type switch
            {
                ToastType.Success => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                ToastType.Warning => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                ToastType.Error => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                _ => (System.Windows.Media.Brush)FindResource("Text.Primary")
            };
            ToastHost.Visibility = Visibility.Visible;
            // Stopping the previous timer keeps an older toast's countdown from hiding this
            // message early.
            _toastTimer?.Stop();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Hides the toast when its 3-second timer fires, then drops the timer.
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer?.Stop();
                _toastTimer = null;
                ToastHost.Visibility = Visibility.Collapsed;
            };
            _toastTimer.Start();
        }

        /// <summary>
        /// Shows the file name of the current document in the title, or the new-document label when
        /// there is no path yet.
        /// </summary>
        private void UpdateTitle()
        {
            string name = string.IsNullOrEmpty(_currentGifPath) ? "(새 GIF)" : Path.GetFileName(_currentGifPath);
            Title = $"GIF 편집 — {name}";
        }

        // RGB → RGB332
        private static byte ToRgb332(byte r, byte g, byte b)
        {
            // Packing is done by the shared RgbConverter, so pixels drawn here and pixels loaded
            // from GIF files go through the same conversion.
            return RgbConverter.PackRgb332(r, g, b);
        }
    }
}
