/*
 * Holds one editor text block's content, font, colors, position, size and background crop as
 * observable properties, and turns it into a DisplayMessageSpec for the protocol layer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Models;

public partial class EditorTextBlock : ObservableObject
{
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private string _fontFamily = "Malgun Gothic";
    [ObservableProperty] private double _fontSize = 12;
    [ObservableProperty] private bool _bold;
    [ObservableProperty] private bool _italic;
    [ObservableProperty] private bool _underline;
    [ObservableProperty] private int _fontIndex = 2; // Font0~7
    [ObservableProperty] private int _colorIndex = 1;
    [ObservableProperty] private int _bgColorIndex;

    // 글자별 색상 (null = 전부 ColorIndex로 일괄)
    public int[]? CharColors { get; set; }

    [ObservableProperty] private int _x;
    [ObservableProperty] private int _y;
    [ObservableProperty] private int _width = 96;
    [ObservableProperty] private int _height = 32;

    // 배경: 블록별 이미지 + 이미지 내부 자르기 원점
    [ObservableProperty] private string _backgroundImagePath = "";
    [ObservableProperty] private int _bgSrcX;
    [ObservableProperty] private int _bgSrcY;

    /// <summary>
    /// CharColors is copied with ToArray, so recoloring the clone leaves the original's array
    /// untouched; null stays null.
    /// </summary>
    public EditorTextBlock Clone() => new()
    {
        Text = Text, FontFamily = FontFamily, FontSize = FontSize,
        Bold = Bold, Italic = Italic, Underline = Underline,
        FontIndex = FontIndex, ColorIndex = ColorIndex, BgColorIndex = BgColorIndex,
        CharColors = CharColors?.ToArray(),
        X = X, Y = Y, Width = Width, Height = Height, BackgroundImagePath = BackgroundImagePath,
        BgSrcX = BgSrcX, BgSrcY = BgSrcY
    };

    public DisplayMessageSpec ToDisplayMessageSpec(int sectionIndex, bool isRealtime)
    {
        // An out-of-range FontIndex falls back to the nearest valid font, e.g. with 8 fonts, 9
        // becomes 7 and -1 becomes 0.
        int fi = Math.Clamp(FontIndex, 0, EditorData.Fonts.Length - 1);
        byte fontOp = EditorData.Fonts[fi].OpCode;

        // The first byte is 1 for a non-realtime message and 0 for realtime; X and Y are sent
        // divided by 4 with integer truncation, so X=10 becomes 2.
        var header = new DisplayMessageHeader(
            (byte)(!isRealtime ? 1 : 0), (byte)sectionIndex, 0x63, 0x01, 0x00, fontOp,
            0x01, 0x00, 0x00, 30, 0x04,
            (byte)(X / 4), (byte)(Y / 4), 0x00, 0x00, 0x00);

        // Colors are limited to 0–15, so 20 becomes 15.
        int fg = Math.Clamp(ColorIndex, 0, 15);
        int bg = Math.Clamp(BgColorIndex, 0, 15);

        // 글자별 색상 — CharColors를 Normalize해서 전달
        var normalized = CharColorCodec.Normalize(Text, CharColors, fg);

        // The run takes the normalized text, not Text, together with the normalized colors built
        // from the same clamped fg.
        var run = new TextRun(normalized.Text, normalized, (byte)fg, (byte)bg);
        return new DisplayMessageSpec(header, run, 0x00);
    }
}
