using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.Tests.Services;

/// <summary>Firmware upload over XMODEM, firmware info and licence, against the stand-in over TCP.</summary>
public sealed class FirmwareTests : IDisposable
{
    private readonly BoardHost _b = new(responseLatencyMs: 1500);
    public void Dispose() => _b.Dispose();

    private string BinFile(string name, byte kind, string label, int bodySize, bool goodHeader = true)
    {
        // The image is header then body. The magic is written only for a good header, so a bad
        // header starts with zero bytes.
        var bytes = new byte[FirmwareService.BinHeaderSize + bodySize];
        if (goodHeader) "DBFW"u8.CopyTo(bytes);
        bytes[4] = kind;
        bytes[5] = FirmwareService.AnyBoardTypeId;
        System.Text.Encoding.ASCII.GetBytes(label).CopyTo(bytes, 8);
        // Body bytes are (i*31+7) cut to one byte, a pattern that changes along the file, so
        // shifted or repeated bytes would not match.
        for (int i = FirmwareService.BinHeaderSize; i < bytes.Length; i++) bytes[i] = (byte)(i * 31 + 7);
        var path = Path.Combine(_b.Dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // The board holds the same bytes, progress reaches 100 %, and then, over the link the user had connected
    // (the session disconnects it when it ends), reports the file's version: the confirm step that
    // SettingsViewModel.StartFirmwareUploadAsync makes right after the upload.
    [Fact]
    public async Task FirmwareUploadOverXmodemArrivesWhole()
    {
        Assert.True((await _b.ConnectAsync()).IsSuccess);
        var fw = _b.Get<FirmwareService>();
        var path = BinFile("DB520_fw.bin", 1, "<3> DB520 V4.1.6 16C", 2500);   // 3 XMODEM-1K blocks, the last one padded
        var (kind, board, label) = fw.ParseBinHeader(path);
        var progress = new Reports<double>();
        var status = new List<string>();

        await fw.UploadFirmwareAsync(path, kind, progress, default, status.Add);

        // The board byte read back is 240, the AnyBoardTypeId that BinFile put at offset 5.
        Assert.Equal((1, 240, "<3> DB520 V4.1.6 16C"), (kind, board, label));
        Assert.Equal(File.ReadAllBytes(path), _b.Board.Link.Xmodem.Firmware);
        Assert.Equal(1, _b.Board.Link.Xmodem.FirmwareKind);
        Assert.Equal(1.0, progress.Values[^1]);
        // Sorting the values gives the same sequence, which shows progress never went down.
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.Equal("펌웨어 전송 완료", status[^1]);

        var info = await fw.ReadFirmwareInfoAsync(isAscii: true, retryOnDiagnosticAck: true);
        Assert.Equal(FirmwareService.ExtractVersion(label), FirmwareService.ExtractVersion(info ?? ""));
        // The upload must leave the user's connection open.
        Assert.True(_b.Get<ConnectionService>().IsConnected);
    }

    [Fact]
    public async Task BadHeaderIsRefusedBeforeAnythingIsSent()
    {
        var fw = _b.Get<FirmwareService>();
        var path = BinFile("junk.bin", 1, "DB520", 300, goodHeader: false);

        // Without the magic, the parser reports file type -1.
        Assert.Equal(-1, fw.ParseBinHeader(path).fileType);
        await Assert.ThrowsAsync<InvalidDataException>(() => fw.UploadFirmwareAsync(path, 1, new Reports<double>(), default, _ => { }));
        Assert.Null(_b.Board.Link.Xmodem.Firmware);
        Assert.False(_b.Board.Link.Xmodem.IsActive);
    }

    [Fact]
    public async Task NakedBlocksAreSentAgainAndTheWebImageStillArrivesWhole()
    {
        var fw = _b.Get<FirmwareService>();
        var path = Path.Combine(_b.Dir, "www_fs.bin");
        // 251 does not divide 1024, so each 1 KiB stretch of these 3072 bytes differs from the
        // others, and a block written twice or dropped shows in the comparison.
        var image = Enumerable.Range(0, 3 * 1024).Select(i => (byte)(i % 251)).ToArray();
        File.WriteAllBytes(path, image);
        _b.Board.Link.Xmodem.NakNextBlocks = 2;                                  // a noisy line: the first block twice

        await fw.UploadWwwImageAsync(path, new Reports<double>(), default, _ => { });

        Assert.Equal(image, _b.Board.Link.Xmodem.WwwImage);
    }

    // The info line fills the connection cache; the stand-in's unlicensed answer shows as unlicensed.
    [Theory]
    [InlineData(true, "0 DB520 V4.1.5 16C")]
    [InlineData(false, "DB520 V4.1.5 16C")]
    public async Task FirmwareInfoAndLicenceAreReadAsTheBoardReportsThem(bool isAscii, string expected)
    {
        Assert.True((await _b.ConnectAsync()).IsSuccess);
        var fw = _b.Get<FirmwareService>();
        var conn = _b.Get<ConnectionService>();

        var info = await fw.ReadFirmwareInfoAsync(isAscii);
        var licence = await fw.ReadLicenseStatusAsync();

        // The ASCII answer keeps a leading "0 " that the HEX answer lacks.
        Assert.Equal(expected, info);
        // Reading the info also stores the model, version and colour token on ConnectionService.
        Assert.Equal(("DB520", "V4.1.5", "16C"), (conn.DetectedBoardModel?.ToString(), conn.DetectedFirmwareVersion?.ToString(), conn.DetectedBoardColorToken));
        Assert.NotNull(licence);
        Assert.False(licence.Licensed);
        Assert.Equal("P4", licence.ProductClass);
    }

    [Theory]
    [InlineData("0 DB520 V4.1.5 16C e", "DB520", "16C", "V4.1.5", "e", "e")]
    [InlineData("PD318SE_legacy_v2 V3.6.1 24c", "PD318SE", "24C", "V3.6.1", "v2", "v2")]
    [InlineData("DB502-A V4.2", "DB502-A", null, "V4.2", null, "e")]
    public void InfoLineAndFileLabelFieldsAreFound(string text, string model, string? color, string version, string? boardGen, string fileGen)
    {
        // In "24c" the colour token comes back upper-cased as 24C. "DB502-A V4.2" has no colour
        // token and no board generation, yet its file generation falls back to "e".
        Assert.Equal(model, FirmwareService.ExtractModel(text));
        Assert.Equal(color, FirmwareService.ExtractColorToken(text));
        Assert.Equal(version, FirmwareService.ExtractVersion(text));
        Assert.Equal(boardGen, FirmwareService.ExtractBoardGeneration(text));
        Assert.Equal(fileGen, FirmwareService.ExtractFileGeneration(text));
    }
}
