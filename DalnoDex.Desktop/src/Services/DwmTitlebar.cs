/*
 * Switches a WPF window's native title bar between dark and light mode through DWM, then tints its
 * caption and caption text from the "Surface.Background" and "Text.Primary" brush resources.
 * ApplyToAll repeats this for each open window. Apply needs a native handle, so it does nothing
 * before one exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DalnoDex.Desktop.Services;

public static class DwmTitlebar
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;
    private const int DWMWA_COLOR_DEFAULT = -1;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attribute, ref int pvAttribute, int cbAttribute);

    public static void Apply(Window window, bool dark)
    {
        if (window == null) return;
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero) return;

        int darkVal = dark ? 1 : 0;
        // A nonzero HRESULT means attribute 20 was rejected, so the call is retried with the older
        // attribute 19.
        if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkVal, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref darkVal, sizeof(int));

        // DWM caption 색상 — Win11 22H2+ 만 지원, 실패해도 무시
        var bg   = ReadResourceColor("Surface.Background");
        var text = ReadResourceColor("Text.Primary");
        // A missing or non-solid brush sends DWMWA_COLOR_DEFAULT, which leaves the system color in
        // place.
        int captionVal = bg  is { } c ? ToColorRef(c) : DWMWA_COLOR_DEFAULT;
        int textVal    = text is { } t ? ToColorRef(t) : DWMWA_COLOR_DEFAULT;
        DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionVal, sizeof(int));
        DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR,    ref textVal,    sizeof(int));
    }

    public static void ApplyToAll(bool dark)
    {
        if (Application.Current == null) return;
        foreach (Window w in Application.Current.Windows)
            Apply(w, dark);
    }

    private static Color? ReadResourceColor(string key)
    {
        if (Application.Current?.Resources[key] is SolidColorBrush brush)
            return brush.Color;
        return null;
    }

    /// <summary>
    /// This produces COLORREF order 0x00BBGGRR and drops alpha. For example, R=0x20, G=0x40, B=0x60
    /// gives 0x604020.
    /// </summary>
    private static int ToColorRef(Color c) =>
        c.B << 16 | c.G << 8 | c.R;
}
