/*
 * Saves and loads schedule files and DAT images through the services of a container built for each
 * test, then checks magic bytes, header fields and the entries or pixels that come back. Each test
 * gets its own temporary directory, and the container's config repository keeps its settings.json
 * there.
 */
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.Services;
using DibdProtocol.Image;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>Schedule files (.pla/.bgp) and DAT images, through the services the container gives.</summary>
public sealed class FileServicesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dalnodex-files-").FullName;
    private readonly ServiceProvider _sp;

    public FileServicesTests() =>
        _sp = AppServices.Build(s => s.AddSingleton<IConfigRepository>(new JsonConfigRepository(Path.Combine(_dir, "settings.json"))));

    public void Dispose()
    {
        // The provider is disposed first, so its services are released before the directory
        // holding settings.json is removed.
        _sp.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Theory]
    [InlineData("show.pla", false, "DPLA")]
    [InlineData("show.bgp", true, "DBGP")]
    public void ScheduleSavedAndOpenedAgainHasEqualEntries(string name, bool isBgp, string magic)
    {
        var files = _sp.GetRequiredService<ScheduleFileService>();
        var entries = new List<ScheduleFileEntry>
        {
            new() { Index = 0, Enabled = true, Effect = 2, EffectDirection = 1, EffectSpeed = 20, HoldTime = 6, TextContent = "안녕 LED",
                    Colors = [1, 3], FileName = "msg000.dat", XEnd = 96, YEnd = 32, MainExitEffect = 3, SplitEnterEffect = -1, SplitExitEffect = -1, BFormKind = 1,
                    Blocks = [new EditorTextBlock { Text = "블록", FontIndex = 2, ColorIndex = 4, X = 8, Y = 0, Width = 64, Height = 16 }],
                    DivisionKind = 1 },
            new() { Index = 1, Enabled = true, FileType = 2, MarkerPageNumber = 3, FileName = "페이지문구" },
        };
        // The "sub" directory does not exist yet, so the save has to create it for the load to
        // succeed.
        var path = Path.Combine(_dir, "sub", name);

        files.Save(path, entries, isBgp);
        var loaded = files.Load(path);

        Assert.Equal(magic, System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
        // Two entries are saved and 256 come back; slot 2 is checked below as one of the disabled
        // padding slots.
        Assert.Equal(256, loaded.Count);                                   // the rest padded with empty slots
        for (int i = 0; i < entries.Count; i++)
            Assert.Equal(Snapshot(entries[i]), Snapshot(loaded[i]));
        Assert.False(loaded[2].Enabled);
    }

    /// <summary>
    /// Comparing JSON text checks every public property by value, including the Colors and Blocks
    /// lists, without needing equality on the entry type.
    /// </summary>
    private static string Snapshot(ScheduleFileEntry e) => System.Text.Json.JsonSerializer.Serialize(e);

    [Fact]
    public void DamagedScheduleFileReportsItsError()
    {
        var files = _sp.GetRequiredService<ScheduleFileService>();
        var path = Path.Combine(_dir, "broken.pla");
        // Three bytes, shorter even than a four-byte magic.
        File.WriteAllBytes(path, "DPL"u8.ToArray());

        var error = Assert.Throws<InvalidDataException>(() => files.Load(path));
        Assert.Contains("너무 짧", error.Message);
    }

    // TG v2.1.9.5 files: 288 bytes an entry, the division kind in bytes 221..222, the main effect and direction after it.
    [Fact]
    public void LegacyScheduleEntriesKeepTheirDivisionKindApartFromTheEffect()
    {
        // Two legacy entries are laid end to end with no magic in front. In both, byte 12 is 1,
        // the name "a.dat" starts at byte 15, and bytes 223 and 224 hold 1 and 2.
        var raw = new byte[2 * 288];
        for (int i = 0; i < 2; i++)
        {
            raw[i * 288 + 12] = 1;
            "a.dat"u8.CopyTo(raw.AsSpan(i * 288 + 15));
            (raw[i * 288 + 223], raw[i * 288 + 224]) = (1, 2);
        }
        // Index 221 falls in the first entry only. The second entry keeps 0 there while its bytes
        // 223..224 still hold 1 and 2, so a loader that took the division kind from the effect
        // bytes would report 1 for both.
        raw[221] = 1;                                                      // only the first entry is divided
        var path = Path.Combine(_dir, "legacy.pla");
        File.WriteAllBytes(path, raw);

        var loaded = _sp.GetRequiredService<ScheduleFileService>().Load(path);

        Assert.Equal([1, 0], loaded.Take(2).Select(e => e.DivisionKind));
    }

    [Theory]
    [InlineData(0, 3)]    // RGB332, one byte a pixel
    [InlineData(1, 16)]   // RGB565, two bytes a pixel; loaded back as RGB332
    public void ImageSavedAsDatLoadsBackWithItsPixelsAndHeader(int colorDepth, int headerDepth)
    {
        var dat = new DatFileService(Path.Combine(_dir, "img"));
        const int w = 32, h = 16;
        // 32 x 16 pixels at three bytes each make 1536 bytes, and p % 4 cycles red, green, blue
        // and white.
        var rgb = new byte[w * h * 3];
        for (int p = 0; p < w * h; p++)
        {
            // pure colours survive both packings unchanged
            var (r, g, b) = (p % 4) switch { 0 => (255, 0, 0), 1 => (0, 255, 0), 2 => (0, 0, 255), _ => (255, 255, 255) };
            (rgb[p * 3], rgb[p * 3 + 1], rgb[p * 3 + 2]) = ((byte)r, (byte)g, (byte)b);
        }

        // Index 7 gives the file name msg007.dat, zero-padded to three digits.
        var path = dat.SaveFromRgb888(rgb, 7, w, h, colorDepth);
        var raw = File.ReadAllBytes(path);
        var loaded = dat.LoadByName(Path.GetFileName(path));

        Assert.Equal("msg007.dat", Path.GetFileName(path));
        // The header holds 0x01 0xFD, then width and height as 16-bit values at offsets 4 and 6 as
        // BitConverter reads them, then the depth marker at offset 8: 3 for depth 0 and 16 for
        // depth 1.
        Assert.Equal((0x01, 0xFD, w, h, headerDepth), (raw[0], raw[1], BitConverter.ToUInt16(raw, 4), BitConverter.ToUInt16(raw, 6), (int)raw[8]));
        Assert.NotNull(loaded);
        Assert.Equal((w, h), (loaded.Value.Width, loaded.Value.Height));
        // Both depths are compared with the direct RGB332 conversion of the source. Because every
        // channel is 0 or 255, a pixel saved as RGB565 and reduced to RGB332 on load gives the
        // same byte.
        Assert.Equal(RgbConverter.Rgb888ToRgb332(rgb), loaded.Value.PixelData);
    }
}
