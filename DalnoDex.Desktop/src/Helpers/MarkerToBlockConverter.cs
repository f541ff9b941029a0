/*
 * Converts two stored message forms into EditorTextBlock objects for the editor: slot settings
 * with string coordinates, and InfoText sections that hold code-table indices with a color per
 * code. Both fall back to a 96×32 box when an end coordinate does not exceed its start.
 */
using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// 슬롯 설정 / InfoText를 에디터 블록으로 변환
/// </summary>
public static class MarkerToBlockConverter
{
    public static EditorTextBlock? SlotToBlock(SimulatorViewModel.SlotSettings slot)
    {
        // TryParse's result is ignored, so an unparsable or null key leaves the value 0; e.g.
        // StartX "10" with an empty EndX gives width 96.
        int.TryParse(slot.StartXKey, out int startX);
        int.TryParse(slot.EndXKey, out int endX);
        int.TryParse(slot.StartYKey, out int startY);
        int.TryParse(slot.EndYKey, out int endY);

        int width = endX > startX ? endX - startX : 96;
        int height = endY > startY ? endY - startY : 32;

        string text = slot.MessageText ?? "";
        int fontIdx = FontSizeMapper.KeyToFontIndex(slot.FontSizeKey);
        // An empty color array is stored as null rather than as an empty array.
        int[] cc = HexCharColorMapper.ToCharColors(slot.HexTextColor, text.Length, slot.TextColorIndex);

        return new EditorTextBlock
        {
            Text = text, ColorIndex = slot.TextColorIndex, BgColorIndex = slot.TextBgColorIndex,
            CharColors = cc.Length > 0 ? cc : null, FontIndex = fontIdx,
            X = startX, Y = startY, Width = width, Height = height
        };
    }

    public static EditorTextBlock? InfoTextSectionToBlock(InfoTextSectionData data)
    {
        var sb = new System.Text.StringBuilder();
        var cc = new List<int>();
        int firstColor = 1;
        bool hasColor = false;

        for (int i = 0; i < data.Codes.Length; i++)
        {
            int code = data.Codes[i];
            // Code 0 and codes outside the table are skipped, as are entries whose Preview is
            // empty.
            if (code <= 0 || code >= InfoTextCodeTable.Items.Length) continue;
            string ch = InfoTextCodeTable.Items[code].Preview;
            if (string.IsNullOrEmpty(ch)) continue;

            // Colors is read at the same index as Codes, so it must be at least as long.
            int cIdx = InfoTextColorMapper.ToEditorDataColorIndex(data.Colors[i]);
            if (!hasColor) { firstColor = cIdx; hasColor = true; }
            sb.Append(ch);
            // A multi-character preview repeats its color for each character, keeping CharColors
            // the same length as Text.
            for (int j = 0; j < ch.Length; j++) cc.Add(cIdx);
        }

        // A section with no displayable code yields null instead of an empty block.
        if (sb.Length == 0) return null;

        int w = data.XEnd > data.XStart ? data.XEnd - data.XStart : 96;
        int h = data.YEnd > data.YStart ? data.YEnd - data.YStart : 32;

        return new EditorTextBlock
        {
            Text = sb.ToString(), ColorIndex = firstColor, BgColorIndex = 0,
            CharColors = cc.ToArray(), FontIndex = data.Font,
            X = data.XStart, Y = data.YStart, Width = w, Height = h
        };
    }
}
