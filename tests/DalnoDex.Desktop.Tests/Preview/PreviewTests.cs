using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.Services.Preview;
using DibdProtocol.Image;
using DibdProtocol.Model;
using DibdProtocol.Protocol;
using Microsoft.Extensions.DependencyInjection;
using NorbeVik.Core.Rendering;
using static NorbeVik.Core.Tests.Fx;

namespace DalnoDex.Desktop.Tests.Preview;

public sealed class PreviewTests : IDisposable
{
    /// <summary>
    /// The board size every check assumes. LiveOutput's 2 rows × 4 columns of settings give the
    /// same 64×32, so Image and Dat match the service's frames.
    /// </summary>
    private const int W = 64, H = 32;

    // Area in 4-px units (end 0 = to the canvas edge); fg code 1 = red; speed 0; hold code 4 = 2 s.
    private static DisplayMessageSpec Spec(string text, byte section, byte x0, byte y0, byte y1, byte effectIn = 1,
        FontGroup group = FontGroup.Group0) =>
        new(new DisplayMessageHeader(0, section, 99, 1, CharCode.EucKr, 3, effectIn, 0, (byte)group, 0, 4, x0, y0, 0, y1, 0),
            new TextRun(text, null, 1, 0), group);

    /// <summary>
    /// With the Fx fonts each character lights a solid 14 × 16 block (see the first test), so
    /// counts of Red are multiples of 14*16.
    /// </summary>
    private static int Count(byte[] px, byte v) => px.Count(p => p == v);

    // The schedule page preview draws the page's text in its section area, in its colour.
    [Fact]
    public void PageEntryRendersTextInItsAreaAndColour()
    {
        // x0 4 and y0 4 put the area's corner at pixel (16,16). y1 8 is row 32, the bottom edge.
        var px = SectionFrameRenderer.Render(new Dictionary<byte, DisplayMessageSpec> { [1] = Spec("AB", 1, 4, 4, 8) }, W, H, Group0Only);

        // (16,16) and (29,31) are the first glyph's corners. x 30..31 is the gap in its 16-px
        // cell, and x 32 starts the second glyph.
        Assert.Equal((Red, Red, Black, Red), (px[16 * W + 16], px[31 * W + 29], px[16 * W + 30], px[16 * W + 32]));
        Assert.Equal(2 * 14 * 16, Count(px, Red));                       // nothing outside x 16.., y 16..
        // The pixels just left of and just above the area stay black.
        Assert.Equal((Black, Black), (px[16 * W + 15], px[15 * W + 16]));
    }

    [Fact]
    public void IncrementalRenderKeepsTheBaseCanvasUnderTheSectionBackground()
    {
        // 0x55 is neither Red nor Black, so what survives of the base can be counted on its own.
        var baseCanvas = Enumerable.Repeat((byte)0x55, W * H).ToArray();
        var px = SectionFrameRenderer.Render(new Dictionary<byte, DisplayMessageSpec> { [0] = Spec("A", 0, 0, 0, 4) }, W, H, Group0Only, baseCanvas);

        Assert.Equal(14 * 16, Count(px, Red));
        Assert.Equal(W * H - 14 * 16, Count(px, 0x55));                  // the black section background is see-through
    }

    // Two sections on one board — the moving one changes frame to frame, the static one holds.
    [Fact]
    public void SimulatorPreviewScrollsOneSectionAndHoldsTheOther()
    {
        var player = new MultiSectionMarqueePlayer();
        player.Reset(new Dictionary<byte, DisplayMessageSpec>
        {
            [0] = Spec("A", 0, 0, 0, 4),                // static (code 1)
            [1] = Spec("B", 1, 0, 4, 8, effectIn: 6),    // move left
        }, Group0Only, W, H, out _);

        var frames = new List<byte[]>();
        for (int i = 0; i < 3; i++)
        {
            // 17 ms is about one 60 Hz frame. Three ticks are enough to see the moving section
            // change twice.
            player.TickInternal(17);
            var o = player.RenderCombined();
            Assert.Empty(o.SectionErrors);
            frames.Add(o.Rgb332);
        }

        // Rows 0..15 (y 0..4 in 4-px units) hold only the static section, so that band must be
        // equal in every frame.
        Assert.All(frames, f => Assert.True(f.AsSpan(0, 16 * W).SequenceEqual(frames[0].AsSpan(0, 16 * W))));
        Assert.Equal(14 * 16, Count(frames[0][..(16 * W)], Red));
        // Rows 16 and below belong to the moving section, which must differ between consecutive
        // frames.
        Assert.False(frames[0].AsSpan(16 * W).SequenceEqual(frames[1].AsSpan(16 * W)));
        Assert.False(frames[1].AsSpan(16 * W).SequenceEqual(frames[2].AsSpan(16 * W)));
    }

    [Theory]
    [InlineData(1)] // block player
    [InlineData(6)] // effect-frame player
    public void SectionWithUnloadedFontGroupWarnsAndTheOtherStillRenders(byte effectIn)
    {
        var player = new MultiSectionMarqueePlayer();
        player.Reset(new Dictionary<byte, DisplayMessageSpec>
        {
            [0] = Spec("A", 0, 0, 0, 4),
            [1] = Spec("B", 1, 0, 4, 8, effectIn, FontGroup.Group2),
        }, Group0Only, W, H, out _);

        // No tick is needed: the first frame already reports the section that cannot draw.
        var o = player.RenderCombined();
        Assert.Equal(RenderError.UnsupportedFontGroup, o.SectionErrors[1]);
        Assert.Equal(PreviewWarningKind.UnsupportedFontGroup, player.GetPlayer(1)!.RenderCurrentFrame().Warning?.Kind);
        // Section 0's one glyph is still drawn in spite of the error in section 1.
        Assert.Equal(14 * 16, Count(o.Rgb332, Red));
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, removed by
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dalnodex-preview-").FullName;
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The settings file lies in the test folder. The clock is a local that the returned Advance
    /// moves, so holds and steps never wait on real time.
    /// </summary>
    private (ServiceProvider Sp, LiveOutputFrameService Svc, List<LiveOutputFrame> Frames, Func<long, long> Advance) LiveOutput()
    {
        var sp = AppServices.Build(s => s.AddSingleton<IConfigRepository>(new JsonConfigRepository(Path.Combine(_dir, "appsettings.json"))));
        sp.GetRequiredService<SettingService>().Update(s => s with { DisplayRowSize = 2, DisplayColumnSize = 4 }); // 64×32
        var svc = sp.GetRequiredService<LiveOutputFrameService>();
        long now = 1000;
        svc.Clock = () => now;
        var frames = new List<LiveOutputFrame>();
        svc.FramePublished += frames.Add;
        return (sp, svc, frames, ms => now += ms);
    }

    /// <summary>
    /// Only every third pixel takes the colour and the rest stay 0. The pattern only has to tell
    /// two images apart.
    /// </summary>
    private static byte[] Image(byte color)
    {
        var px = new byte[W * H];
        for (int i = 0; i < px.Length; i += 3) px[i] = color;
        return px;
    }

    private static byte[] Dat(byte[] px) => [.. LegacyDatHeader.Build(W, H, 3, 1, TextImageColorFormat.Rgb332), .. px];

    // A new install draws with the default fonts that ship beside the exe (Font/, copied by the csproj).
    [Fact]
    public void ShippedDefaultFontsLoadAtStartAndDrawAsciiAndHangul()
    {
        using var sp = AppServices.Build(s => s.AddSingleton<IConfigRepository>(new JsonConfigRepository(Path.Combine(_dir, "appsettings.json"))));
        var fonts = sp.GetRequiredService<FontGroupRenderersProvider>();
        Assert.Null(fonts.LoadError);

        var px = fonts.Current!.Group0.RenderText("A가", 24, 16, Red, Black, 16);   // 8×16 and 16×16 cells
        // i % 24 is the column. Columns 0..7 hold the 8-wide "A" and columns 8..23 the 16-wide
        // "가", and each part must have lit pixels.
        Assert.Equal((true, true), (Enumerable.Range(0, 16 * 24).Any(i => i % 24 < 8 && px[i] == Red),
            Enumerable.Range(0, 16 * 24).Any(i => i % 24 >= 8 && px[i] == Red)));
    }

    // The Live Output window shows the init pattern, then what a schedule send put on the board.
    [Fact]
    public void LiveOutputPlaysInitPatternThenTheMirroredSchedule()
    {
        var (sp, svc, frames, advance) = LiveOutput();
        using var _ = sp;

        svc.StartInitPattern("창열기");
        // One horizontal step gives the second frame. StartInitPattern itself published the first.
        advance(InitPatternPlayer.HorizontalStepMs);
        svc.TickAnimationFrame();
        Assert.Equal(2, frames.Count);
        for (int step = 0; step < 2; step++)                             // line `step` of every 16×16 cell
            Assert.Equal(Enumerable.Range(0, H).Select(y => y % 16 == step ? W : 0),
                Enumerable.Range(0, H).Select(y => frames[step].Rgb332.Skip(y * W).Take(W).Count(p => p == 0xFF)));

        byte[] first = Image(0x07), second = Image(0x38);
        // A one-frame ANI, so its page shows a single fixed picture.
        var ani = AniFileBuilder.Build(W, H, 1, [second]);
        svc.MirrorSchedule(new LiveOutputScheduleSnapshot(true,
        [
            new LiveOutputScheduleEntry(1, 0, false, Dat(first), 1, 0, 0, 2, 0, "a.dat"),
            new LiveOutputScheduleEntry(2, 1, false, [], 1, 1, 30, 4, 0, "정보문구_2"),   // no content: skipped
            new LiveOutputScheduleEntry(3, 0, true, ani, 1, 0, 0, 2, 0, "b.ani"),
        ]));
        // The first playable page shows as soon as the schedule is mirrored.
        Assert.Equal(first, frames[^1].Rgb332);
        Assert.Same(frames[^1], svc.Latest);

        // Bounded at 200 × 17 ms = 3.4 s, so a hold that never ends fails the assertion instead of
        // hanging.
        for (int i = 0; i < 200 && !svc.Latest!.Rgb332.SequenceEqual(second); i++)
        {
            advance(17);
            svc.TickAnimationFrame();
        }
        Assert.Equal(second, svc.Latest!.Rgb332);                        // hold (1 s) over: the next page
        Assert.Equal(3 + 1, frames.Count);                               // unchanged frames are not published again
    }

    [Fact]
    public void RealtimeMessageShowsItsSectionsAndPowerOffBlanksTheBoard()
    {
        var (sp, svc, frames, _) = LiveOutput();
        using var _sp = sp;

        // Accepted even without fonts. The message is kept, and it is drawn once FontProvider is
        // set.
        Assert.True(svc.ShowRealtimeMessage(MessagePayloadBuilder.Build(Spec("A", 0, 0, 0, 4))));
        Assert.Empty(frames);                                            // no fonts yet: nothing to draw
        svc.FontProvider = () => Group0Only;
        svc.ShowRealtimeMessage(MessagePayloadBuilder.Build(Spec("AB", 1, 0, 4, 8)));
        Assert.Equal(3 * 14 * 16, Count(svc.Latest!.Rgb332, Red));     // section 0 kept, section 1 added
        // A two-byte payload is not a message and is refused.
        Assert.False(svc.ShowRealtimeMessage([1, 2]));

        svc.SetPower(false);
        // Power off publishes an all-black frame. Power on brings both sections back.
        Assert.Equal(W * H, Count(frames[^1].Rgb332, Black));
        svc.SetPower(true);
        Assert.Equal(3 * 14 * 16, Count(frames[^1].Rgb332, Red));
    }

    // The page-count send: the page messages play in turn, each to its end, and the last one stays;
    // a page reset takes the cycle back to its first page.
    [Fact]
    public void PageCountPlaysThePagesInTurnAndPageResetReturnsToTheFirst()
    {
        var (sp, svc, _, advance) = LiveOutput();
        using var _sp = sp;
        svc.FontProvider = () => Group0Only;
        var pages = new Dictionary<int, IReadOnlyDictionary<byte, DisplayMessageSpec>>
        {
            [1] = new Dictionary<byte, DisplayMessageSpec> { [0] = Spec("A", 0, 0, 0, 4) },
            [3] = new Dictionary<byte, DisplayMessageSpec> { [0] = Spec("AB", 0, 0, 0, 4) },   // page 2 is empty
        };
        // Page 2 has no sections, so GetValueOrDefault gives null for it.
        svc.PageSectionsProvider = page => pages.GetValueOrDefault(page);
        // The number of characters on the board, from the 14 × 16 block each one lights.
        int Shown() => Count(svc.Latest!.Rgb332, Red) / (14 * 16);
        void Play(int ms)
        {
            for (int t = 0; t < ms; t += 17) { advance(17); svc.TickAnimationFrame(); }
        }

        svc.SetPageCount(3);
        Assert.Equal(1, Shown());
        Play(1900);
        Assert.Equal(1, Shown());                                        // hold code 4 = 2 s
        Play(300);
        // After 2.2 s in all, page 1's hold is over. The count of 2 is page 3's "AB", so the empty
        // page 2 was passed over.
        Assert.Equal(2, Shown());
        Play(5000);
        Assert.Equal(2, Shown());                                        // the last page stays

        svc.RestartPageCycle();
        Assert.Equal(1, Shown());
    }

    // The background-image send: the image stored under that number by the last schedule send lies under the sections.
    [Fact]
    public void BackgroundImageLiesUnderTheSections()
    {
        var (sp, svc, _, _) = LiveOutput();
        using var _sp = sp;
        var image = Image(0x38);
        // The schedule send stores the image under entry number 1, the number SetBackgroundImage
        // takes.
        svc.MirrorSchedule(new LiveOutputScheduleSnapshot(false, [new LiveOutputScheduleEntry(1, 0, false, Dat(image), 1, 0, 0, 2, 0, "bg.dat")]));
        svc.FontProvider = () => Group0Only;
        svc.ShowRealtimeSpec(Spec("A", 0, 0, 0, 4));
        var plain = svc.Latest!.Rgb332;

        svc.SetBackgroundImage(1);

        // Red text stays on top. Every other pixel, the section background included, shows the
        // image.
        Assert.Equal(plain.Select((p, i) => p == Red ? Red : image[i]), svc.Latest!.Rgb332);
        // Number 0 removes the image and gives back the plain frame.
        svc.SetBackgroundImage(0);
        Assert.Equal(plain, svc.Latest!.Rgb332);
    }

    // Screen fill paints the byte the send uses for the colour (1 → 0x07); a screen-size send draws it again at the new size.
    [Fact]
    public void FillPaintsTheSentColourAndAScreenSizeSendRedrawsAtTheNewSize()
    {
        var (sp, svc, _, _) = LiveOutput();
        using var _sp = sp;

        svc.FillScreen(1);
        Assert.Equal(Enumerable.Repeat(Red, W * H), svc.Latest!.Rgb332);

        // 6 columns of 16-px modules make the 96-px width checked below.
        sp.GetRequiredService<SettingService>().Update(s => s with { DisplayColumnSize = 6 });
        // Resize repaints the last fill at the new size, so the fill is not lost.
        svc.Resize();
        Assert.Equal((96, H), (svc.Latest!.Width, svc.Latest.Height));
        Assert.Equal(Enumerable.Repeat(Red, 96 * H), svc.Latest.Rgb332);
    }
}
