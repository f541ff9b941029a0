using System.Collections.Immutable;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using NorbeVik.Core.Rendering;
using static NorbeVik.Core.Tests.Fx;

namespace NorbeVik.Core.Tests;

public class RenderTests
{
    private const int W = 64, H = 16;

    /// <summary>
    /// Entries are keyed by the header's section byte, as the renderer expects.
    /// </summary>
    private static ImmutableDictionary<byte, DisplayMessageSpec> One(DisplayMessageSpec s) =>
        ImmutableDictionary<byte, DisplayMessageSpec>.Empty.Add(s.Header.Section, s);

    [Fact]
    public void Render_draws_glyphs_in_per_character_colours_and_RenderAll_reports_an_unloaded_group()
    {
        var spec = Spec("A가", colors: new NormalizedCharColors("A가", [1, 2]));
        var one = BoardRenderer.Render(spec, Group0Only, W, H);
        Assert.Equal(RenderError.None, one.Error);
        var px = one.Rgb332!;
        Assert.Equal(W * H, px.Length);
        // 'A' is a 16-px cell lit over 14 columns, '가' a 32-px cell lit over 30 columns.
        Assert.Equal([Red, Black, Green, Green, Black, Black], new[] { 0, 14, 16, 45, 46, 50 }.Select(x => Px(px, W, x, 15)));

        // Group1 is not loaded, so only section 1 fails. The error stays per section, GlobalError
        // stays None, and section 0 is still drawn.
        var all = BoardRenderer.RenderAll(One(spec).Add(1, Spec("B", section: 1, group: FontGroup.Group1)), Group0Only, W, H);
        Assert.Equal(RenderError.None, all.GlobalError);
        Assert.Equal(RenderError.UnsupportedFontGroup, Assert.Single(all.SectionErrors).Value);
        Assert.Equal(Red, Px(all.Rgb332, W, 0, 0));

        // A board 8 rows high cannot hold a 16-px font; a zero width fails the whole board.
        Assert.Equal(RenderError.FontTooTall, BoardRenderer.Render(spec, Group0Only, W, 8).Error);
        Assert.Equal(RenderError.InvalidCanvasSize, BoardRenderer.RenderAll(One(spec), Group0Only, 0, H).GlobalError);
    }

    [Fact]
    public void Entrance_and_exit_frames_follow_the_wipe_and_the_scroll()
    {
        var wipe = One(Spec("AAAA", effectIn: 12, effectOut: 12)); // wipe from the left; 8 px a frame
        // 64 / 8 = 8 steps plus frame 0 gives 9 frames, for both the entrance and the exit.
        Assert.Equal(W / 8 + 1, BoardRenderer.CalculateEffectFramesAuto(wipe[0], Group0Only, W, H));
        Assert.Equal(W / 8 + 1, BoardRenderer.CalculateExitFramesAuto(wipe[0], Group0Only, W, H));

        var entering = BoardRenderer.RenderFrame(wipe, Group0Only, W, H, 1).Rgb332;
        // At frame 1 the wipe has shown x 0..7, so the second cell at x 16 is still dark. The exit
        // has removed those columns first.
        Assert.Equal((Red, Black), (Px(entering, W, 0, 0), Px(entering, W, 16, 0)));
        var leaving = BoardRenderer.RenderExitFrame(wipe, Group0Only, W, H, 1).Rgb332;
        Assert.Equal((Black, Red), (Px(leaving, W, 0, 0), Px(leaving, W, 16, 0)));
        // Frame 9, one past the count, equals the still render.
        Assert.Equal(BoardRenderer.RenderAll(wipe, Group0Only, W, H).Rgb332, BoardRenderer.RenderFrame(wipe, Group0Only, W, H, 9).Rgb332);

        var scroll = BoardRenderer.RenderFrame(One(Spec("AAAA", effectIn: 6)), Group0Only, W, H, 1).Rgb332; // enters from the right
        // At frame 1 the text has moved in 8 px, so only x = W − 8 is lit.
        Assert.Equal((Black, Red), (Px(scroll, W, 0, 0), Px(scroll, W, W - 8, 0)));
    }

    // Section bytes are 4-px units: section 1 at (8, 4) is drawn from (32, 16), beside section 0, still or moving.
    [Fact]
    public void A_section_away_from_the_origin_is_drawn_at_its_area()
    {
        const int h = 32;
        static DisplayMessageSpec Rows(DisplayMessageSpec s, byte y0, byte y1) => s with { Header = s.Header with { StartY = y0, EndY = y1 } };
        var sections = ImmutableDictionary<byte, DisplayMessageSpec>.Empty
            .Add(0, Rows(Spec("A", effectIn: 6), 0, 4))                                  // red, rows 0..15; scrolls in
            .Add(1, Rows(Spec("A", section: 1, fg: 2, x0: 8, effectOut: 6), 4, 0));      // green from (32, 16); scrolls out

        var board = BoardRenderer.RenderAll(sections, Group0Only, W, h).Rgb332;
        // Section 1 begins at x 32, so x 31 is dark. Section 0 ends at row 15, so (0, 16) is dark.
        Assert.Equal([Red, Red, Black, Black, Green], new[] { (0, 0), (8, 4), (31, 16), (0, 16), (32, 16) }.Select(p => Px(board, W, p.Item1, p.Item2)));
        var entering = BoardRenderer.RenderFrame(sections, Group0Only, W, h, 1).Rgb332;  // section 1 still, through its mask
        Assert.Equal((Red, Green), (Px(entering, W, W - 8, 4), Px(entering, W, 32, 16)));
        var leaving = BoardRenderer.RenderExitFrame(sections, Group0Only, W, h, 1).Rgb332; // section 1 8 px to the left
        // Section 1's lit columns 32..45 move to 24..37, so x 38 is dark.
        Assert.Equal((Red, Green, Black), (Px(leaving, W, 0, 0), Px(leaving, W, 24, 16), Px(leaving, W, 38, 16)));

        var stacked = ImmutableDictionary<byte, DisplayMessageSpec>.Empty                   // section 1 above section 0
            .Add(0, Rows(Spec("A", fg: 2, x0: 8, effectIn: 12), 4, 0))                     // green from (32, 16); wiped in
            .Add(1, Rows(Spec("A", section: 1), 0, 4));                                    // red, rows 0..15; still
        var wiped = BoardRenderer.RenderFrame(stacked, Group0Only, W, h, 8).Rgb332;        // section 1 keeps to its rows
        // A wipe in section 0 at frame 8 must not clear section 1's rows.
        Assert.Equal((Red, Green), (Px(wiped, W, 0, 0), Px(wiped, W, 32, 16)));
    }

    // A move-left text in a 16-px section (rows 0..15) scrolls the same on a 16-px board as on a taller one.
    [Fact]
    public void Move_left_in_a_section_is_measured_by_its_area_not_the_board()
    {
        const int w = 128;
        // 32 cells of 16 px make 512 px, or 4 pages of 128.
        var spec = Spec(new string('A', 32), effectIn: 6, effectOut: 6); // 4 pages of 128 px
        spec = spec with { Header = spec.Header with { StartY = 0, EndY = 4 } };
        int exit = BoardRenderer.CalculateExitFramesAuto(spec, Group0Only, w, 16);
        Assert.Equal((exit, BoardRenderer.CalculateEffectFramesAuto(spec, Group0Only, w, 16)),
            (BoardRenderer.CalculateExitFramesAuto(spec, Group0Only, w, 32), BoardRenderer.CalculateEffectFramesAuto(spec, Group0Only, w, 32)));
        // Every eighth frame is compared against the top 16 rows of the 32-row board.
        for (int f = 1; f < exit; f += 8)
            Assert.Equal(BoardRenderer.RenderExitFrame(One(spec), Group0Only, w, 16, f).Rgb332,
                BoardRenderer.RenderExitFrame(One(spec), Group0Only, w, 32, f).Rgb332[..(w * 16)]);
    }

    // Curtain 25 (inward) closes in from both edges and ends full, and its exit closes onto the centre and ends empty;
    // zoom 35 at half size keeps its left anchor; a move-left entrance is blank at frame 0.
    [Fact]
    public void Inward_curtain_left_zoom_and_move_left_start_and_end_as_named()
    {
        static byte[] In(byte fx, int frame) => BoardRenderer.RenderFrame(One(Spec("AAAA", effectIn: fx)), Group0Only, W, H, frame).Rgb332;
        static byte[] Out(byte fx, int frame) => BoardRenderer.RenderExitFrame(One(Spec("AAAA", effectOut: fx)), Group0Only, W, H, frame).Rgb332;
        static (byte, byte, byte, byte) Cols(byte[] px) => (Px(px, W, 0, 0), Px(px, W, 16, 0), Px(px, W, 32, 0), Px(px, W, 56, 0));

        Assert.Equal((Red, Black, Black, Red), Cols(In(25, 1)));      // 16 px a frame: 8 from each edge
        // By frame 4 both edges have closed 4 × 16 = 64 px, the full width.
        Assert.Equal((Red, Red, Red, Red), Cols(In(25, 4)));
        Assert.Equal((Black, Red, Red, Black), Cols(Out(25, 1)));
        Assert.Equal((Black, Black, Black, Black), Cols(Out(25, 4)));
        Assert.Equal((Red, Red, Black, Red), Cols(Out(24, 1)));       // the outward exit opens from the centre
        // At frame 10 of 21 the text is about half width from x 0, so x 32 lies past it.
        Assert.Equal((Red, Red, Black), (Px(In(35, 10), W, 0, 8), Px(In(35, 10), W, 24, 8), Px(In(35, 10), W, 32, 8)));
        // A move-left entrance shows no text at frame 0.
        Assert.DoesNotContain(Red, In(6, 0));
    }

    [Theory]
    [InlineData(1, 0)]    // static, no direction: no entrance
    [InlineData(2, 11)]   // static, brighten
    [InlineData(44, 80)]  // background flash
    [InlineData(35, 21)]  // zoom
    public void Entrance_frame_counts_depend_on_the_effect(byte effect, int frames) =>
        Assert.Equal(frames, BoardRenderer.CalculateEffectFramesAuto(Spec("A", effectIn: effect), Group0Only, W, H));

    [Fact]
    public void Stripe_mask_reveals_one_column_per_step_and_ComposeMaskedFrame_copies_only_those()
    {
        var src = Enumerable.Repeat((byte)0xFF, 16 * 2).ToArray();
        var canvas = new byte[16 * 2];
        // At speed 255 the stripes of period 8 open 1 px a frame, so frame 1 shows columns 0 and
        // 8.
        var mask = EffectMask.Calculate(EffectType.Blind, 0, speed: 255, frame: 1, 16, 2); // 1 px a frame
        Assert.Equal(new StripeMask(StripeAxis.Horizontal, 8, 1), mask.Stripe);
        BoardRenderer.ComposeMaskedFrame(canvas, 16, 2, src, 0, 0, mask);
        Assert.Equal([0, 8], Enumerable.Range(0, 16).Where(x => canvas[x] == 0xFF));

        var wipe = EffectMask.CalculateExit(EffectType.Wipe, 1, 255, 3, 16, 2);
        // An exit wipe 3 frames in at 1 px a frame leaves 16 − 3 = 13 columns from x 0.
        Assert.Equal(new Rect(0, 0, 13, 2), wipe.Reveal1);
    }

    [Fact]
    public void Marquee_strip_pages_the_section_area()
    {
        // x0 2 and x1 10 in 4-px units give x 8..40, 32 px wide.
        var spec = Spec("AAAAAAA", effectIn: 6, x0: 2, x1: 10); // area x 8..40 in 4-px units
        Assert.Equal((8, 0, 32, 16), BoardRenderer.GetTextArea(spec, W, H));
        // 7 cells of 16 px at two a page need ceil(7 / 2) = 4 pages.
        Assert.Equal(4, BoardRenderer.CountTextBlocks(spec, Group0Only, W, H)); // two cells a page

        var page2 = BoardRenderer.RenderFrameAtDstXArea(spec, Group0Only, W, H, -32, 32, 16);
        Assert.Equal((32, 16), (page2.Width, page2.Height));
        Assert.Equal([Red, Black, Red], new[] { 0, 14, 16 }.Select(x => Px(page2.Rgb332, 32, x, 0)));
        // At −96 the last page holds the seventh 'A' alone, so x 16 is dark.
        var last = BoardRenderer.RenderFrameAtDstXArea(spec, Group0Only, W, H, -96, 32, 16).Rgb332;
        Assert.Equal((Red, Black), (Px(last, 32, 0, 0), Px(last, 32, 16, 0)));

        var unloaded = spec with { FontGroup = FontGroup.Group3 };
        // An unloaded font group still counts as one block and reports its error at index 0.
        Assert.Equal(1, BoardRenderer.CountTextBlocks(unloaded, Group0Only, W, H));
        Assert.Equal(RenderError.UnsupportedFontGroup, BoardRenderer.RenderFrameAtDstXArea(unloaded, Group0Only, W, H, 0, 32, 16).SectionErrors[0]);
    }
}
