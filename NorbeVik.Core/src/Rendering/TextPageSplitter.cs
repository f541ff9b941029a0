namespace NorbeVik.Core.Rendering;

using System.Collections.Generic;
using DibdProtocol.Image;

/// <summary>
/// Single-shot character greedy wrap. Each line of the rendered text is the
/// accumulated sequence of glyphs whose cell width fits the canvas. No soft
/// hyphenation, no whitespace splitting, no Korean-aware break points — those
/// would cost more pages and risk dropping a glyph if a wide character had to
/// start a new line.
/// </summary>
public static class TextPageSplitter
{
    /// <summary>
    /// Page count based on the canvas' HEIGHT alone. The X direction is the
    /// FNT renderer's job — it tile-wraps the line into one or more horizontal
    /// strips when the line is wider than <paramref name="areaW"/> (Line 1 of
    /// Section 0 carries the verbose period string and legitimately exceeds
    /// 512 at 16 px).
    /// </summary>
    /// <remarks>
    /// A multi-char string is always treated as a single logical line — the
    /// caller's string is never split on newline characters. The XO/BLE
    /// pipeline never feeds <c>\n</c> in practice, so we ignore that entirely
    /// to avoid acting on stray characters.
    /// </remarks>
    public static PixelSplitResult SplitByPixel(
        string? text,
        FntRenderer renderer,
        int areaW,
        int areaH,
        int targetH,
        int xOffsetPx)
    {
        ArgumentNullException.ThrowIfNull(renderer);

        // MeasureLineH never returns zero (it falls back to 16), so areaH / lineH cannot divide by
        // zero.
        int lineH = MeasureLineH(renderer, targetH);
        // An area shorter than one line still counts one row per page. This keeps the page
        // division below from dividing by zero.
        int rowsPerPage = areaH > 0
            ? Math.Max(1, areaH / lineH)
            : 1;

        // Empty text or a non-positive area still reports one page and one line with zero width.
        // RowsPerPage and LineH are computed first so they are filled in here too.
        if (string.IsNullOrEmpty(text) || areaW <= 0 || areaH <= 0)
        {
            return new PixelSplitResult(PageCount: 1, ContentW: 0, LineCount: 1, RowsPerPage: rowsPerPage, LineH: lineH);
        }

        var (renderedWidth, _) = renderer.MeasureText(text, targetH);
        // A negative measured width is clamped to 0, which still yields one line.
        renderedWidth = Math.Max(0, renderedWidth);

        // Tile-wrap affects Y, not X. The page-count formula must be 1-D:
        //   pages = ceil(linesNeeded / rowsPerPage)
        // where linesNeeded = ceil(textWidthPx / areaW).
        int linesNeeded = Math.Max(1, (int)Math.Ceiling((double)renderedWidth / areaW));
        // Example: a width of 1200 at areaW 512 gives 3 lines; areaH 64 with lineH 32 gives 2
        // rows; pages = ceil(3 / 2) = 2.
        int pageCount = Math.Max(1, (int)Math.Ceiling((double)linesNeeded / rowsPerPage));

        return new PixelSplitResult(
            PageCount: pageCount,
            ContentW: renderedWidth,
            LineCount: linesNeeded,
            RowsPerPage: rowsPerPage,
            LineH: lineH);
    }

    /// <summary>
    /// Line advance (device-authoritative): measure the target-height Korean
    /// glyph and take <c>max(rendered cell height, FontHeight·scale)</c>. Mirrors
    /// <c>DEC.DisplayBoard.Rendering.SectionComposer.MeasureLineH</c>; prevents
    /// the large-font two-glyph overlap.
    /// </summary>
    private static int MeasureLineH(FntRenderer renderer, int targetHeight)
    {
        int nH = renderer.FontHeight;
        // Scale falls back to 1.0 when either height is not positive. Example: FontHeight 16 and
        // target 32 give scale 2, so korSavedH is 32.
        double scale = targetHeight > 0 && nH > 0 ? (double)targetHeight / nH : 1.0;
        int korSavedH = (int)(nH * scale);
        // Item2 is the measured height of one Korean syllable at the target size.
        int renderedH = Math.Max(renderer.MeasureText("가", targetHeight).Item2, korSavedH);
        return renderedH > 0 ? renderedH : 16;
    }

    /// <summary>
    /// Greedy character splitter: fills each page row by row at the given
    /// canvas size and starts a new page when the next glyph would not fit
    /// vertically. Panel-preview callers can sample
    /// <see cref="SplitByPixel"/> to count pages instead.
    /// </summary>
    public static IReadOnlyList<string> Split(
        string? text,
        FntRenderer renderer,
        int canvasW,
        int canvasH,
        int targetHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(renderer);

        // Single logical line — never split on "\n". Early out for trivial inputs.
        if (string.IsNullOrEmpty(text) || canvasW <= 0 || canvasH <= 0)
        {
            // The result always holds at least one page; null text becomes a single empty-string
            // page.
            return new[] { text ?? string.Empty };
        }

        // XO growth is targetHeight / panelNominalH (see SectionComposer.Compose).
        int nH = renderer.FontHeight;
        double scale = targetHeight > 0 && nH > 0 ? (double)targetHeight / nH : 1.0;
        // An English cell is taken as 8 px wide at scale 1. Example: scale 2 gives engW 16; a
        // scale below 0.125 truncates it to 0.
        int engW = (int)(8 * scale);
        int korSavedH = (int)(nH * scale);

        // Probe one Korean syllable to learn the actual composed-glyph cell
        // height. Line stride = Max(rendered.Height, korSavedH) (not
        // rendered.Height alone) so lines always sit at nominal positions
        // regardless of which FNT family the user selected.
        var (korW, korH) = renderer.MeasureText("가", targetHeight);
        int lineH = Math.Max(korH, korSavedH);
        if (lineH <= 0) lineH = 16;

        var pages = new List<string>();
        var current = new System.Text.StringBuilder();
        int currentWidth = 0;
        int currentY = 0;

        foreach (var ch in text)
        {
            // Only precomposed Hangul syllables (U+AC00 to U+D7A3) use the measured Korean size;
            // every other char uses engW and korSavedH.
            int charW = ch >= 0xAC00 && ch <= 0xD7A3 ? korW : engW;
            int charH = ch >= 0xAC00 && ch <= 0xD7A3 ? korH : korSavedH;
            // These fallbacks keep every char's advance and height positive, with 8 px used when
            // engW is 0.
            if (charW <= 0) charW = engW > 0 ? engW : 8;
            if (charH <= 0) charH = lineH;

            // The row wraps before the char is appended, so the char starts the next row.
            if (currentWidth + charW > canvasW)
            {
                currentWidth = 0;
                currentY += lineH;
            }

            // The page check runs after the row wrap, so a wrap that pushes the row below the
            // canvas starts a new page. Page strings hold no line breaks, only the chars.
            if (currentY + charH > canvasH)
            {
                pages.Add(current.ToString());
                current.Clear();
                currentWidth = 0;
                currentY = 0;
            }

            current.Append(ch);
            currentWidth += charW;
        }

        // The last, partly filled page is added as the final entry.
        if (current.Length > 0 || pages.Count == 0)
        {
            pages.Add(current.ToString());
        }

        return pages;
    }

    /// <summary>
    /// Pixel-based page-count result. <c>PageCount</c> is the headline number
    /// the user wants surfaced; <c>ContentW</c> / <c>LineCount</c> / <c>RowsPerPage</c>
    /// drive the layout UX (overflow banners, free-rows reporting, etc.).
    /// </summary>
    public readonly record struct PixelSplitResult(
        int PageCount,
        int ContentW,
        int LineCount,
        int RowsPerPage,
        int LineH);
}
