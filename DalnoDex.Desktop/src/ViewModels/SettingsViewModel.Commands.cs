/*
 * Sends display-board settings commands and reads settings back, choosing for each action an ASCII
 * path or a binary HEX path based on IsAscii. ASCII sends go mostly through the message service's
 * fallback helpers, which are given a newer category code (such as "L0" or "P0") together with an
 * older numeric code. Most senders raise a matching event only when the send succeeds, so
 * listeners update only after the board accepts the change. Time sync and time read share
 * _clockTimer, which switches the clock display between PC time and a fixed controller reading.
 * The board-settings reader fills the Board* properties and then records the values it read in the
 * _read* fields.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Services;
using DibdProtocol.Codec;
using DibdProtocol.Protocol;
using Microsoft.Win32;
using System.IO;
using System.Linq;

namespace DalnoDex.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// 정보문구 섹션(0~5)의 위치/폰트/코드/색상을 읽습니다.
    /// </summary>
    public InfoTextSectionData GetInfoTextSection(int section)
    {
        // Section numbers start at zero but the stored keys start at one, so section 0 reads keys
        // such as "InfoText_S1_XStart". Every value that is missing or not an integer falls back
        // to its default: 0 for most fields and 2 for the font.
        var prefix = $"InfoText_S{section + 1}";
        var xStart = int.TryParse(GetInfoTextProperty($"{prefix}_XStart", "0"), out var xs) ? xs : 0;
        var xEnd = int.TryParse(GetInfoTextProperty($"{prefix}_XEnd", "0"), out var xe) ? xe : 0;
        var yStart = int.TryParse(GetInfoTextProperty($"{prefix}_YStart", "0"), out var ys) ? ys : 0;
        var yEnd = int.TryParse(GetInfoTextProperty($"{prefix}_YEnd", "0"), out var ye) ? ye : 0;
        var font = int.TryParse(GetInfoTextProperty($"{prefix}_Font", "2"), out var fn) ? fn : 2;
        // Each section has six code/color pairs, stored under key suffixes Code1..Code6 and
        // Color1..Color6.
        int[] codes = new int[6], colors = new int[6];
        for (int i = 0; i < 6; i++)
        {
            codes[i] = int.TryParse(GetInfoTextProperty($"{prefix}_Code{i + 1}", "0"), out var c) ? c : 0;
            colors[i] = int.TryParse(GetInfoTextProperty($"{prefix}_Color{i + 1}", "0"), out var cl) ? cl : 0;
        }
        return new InfoTextSectionData(xStart, xEnd, yStart, yEnd, font, codes, colors);
    }

    /// <summary>정보문구 ASCII 명령 전송.</summary>
    public async Task<bool> SendInfoTextAsciiAsync(int section, string asciiData)
    {
        // The ASCII payload is the caller's data with "1" put in front, encoded as EUC-KR.
        var outcome = await _messageService.SendAsciiAsync("", $"1{asciiData}",
            AsciiEncoding.EucKr, default, null, true, "정보문구");
        // A transport success alone is not enough: the reply's Result and Data are joined and must
        // also classify as an ASCII Success acknowledgement.
        return outcome.IsSuccess && AsciiAck.Classify(outcome.Value!.Result + outcome.Value.Data, out _) == AsciiAckKind.Success;
    }

    /// <summary>정보문구 HEX 명령 전송.</summary>
    public async Task<bool> SendInfoTextHexAsync(byte[] payload)
    {
        _logService.Info($"TX: 정보문구 HEX [96] {payload.Length}B");
        // Unlike the ASCII variant, success here means only that the HEX send succeeded; the reply
        // content is not checked.
        var r = await _messageService.SendHexAsync(HexCommand.InfoText, payload);
        return r.IsSuccess;
    }

    // ===== 전송 =====
    public event Action<int>? PageCountSent;

    [RelayCommand]
    private async Task SendPageCountAsync()
    {
        // The count is captured before the await, so PageCountSent reports the value that was sent
        // even if PageMsgCount changes in the meantime.
        var count = PageMsgCount;
        bool success;
        if (IsAscii)
        {
            // ASCII sends the count as two zero-padded digits, for example 5 becomes "05". A count
            // of 100 or more produces three characters.
            success = (await _messageService.SendCommandWithFallbackAsync(
                _connectionService, "L0", "60", $"{count:D2}", null, default, "페이지수")).IsSuccess;
        }
        else
        {
            _logService.Info($"TX: 페이지수 HEX count={count}");
            // The HEX cast keeps only the low 8 bits, so any count above 255 wraps around; for
            // example 256 is sent as 0.
            success = (await _messageService.SendHexAsync(HexCommand.PageCount, new byte[] { (byte)count })).IsSuccess;
        }

        if (success)
        {
            PageCountSent?.Invoke(count);
        }
    }

    public event Action<int>? PageResetSent;

    [RelayCommand]
    private async Task ResetPageMsgAsync()
    {
        // A page index of 0 means all pages, and index N means page N, which is sent to the board
        // as N-1.
        var page = ResetPageIndex;
        bool success;
        if (IsAscii)
        {
            // Example: page 0 is sent as "99", and page 3 is sent as "02".
            var asciiValue = page == 0 ? "99" : $"{page - 1:D2}";
            success = (await _messageService.SendCommandWithFallbackAsync(
                _connectionService, "L1", "61", asciiValue, null, default, "페이지초기화")).IsSuccess;
        }
        else
        {
            // The HEX path encodes "all pages" as 0x80 instead of 99. For example, page 3 is sent
            // as 0x02.
            var hexValue = (byte)(page == 0 ? 0x80 : page - 1);
            _logService.Info($"TX: 페이지초기화 HEX page=0x{hexValue:X2}");
            success = (await _messageService.SendHexAsync(HexCommand.PageReset, new byte[] { hexValue })).IsSuccess;
        }

        if (success)
        {
            PageResetSent?.Invoke(page);
            var label = page == 0 ? "전체" : $"페이지 {page}";
            // The toast shows the label for all pages when page is 0, and otherwise the one-based
            // page number.
            DialogService.Instance.ShowToast($"페이지 초기화 완료: {label}", ToastType.Success);
        }
    }

    [RelayCommand]
    private async Task SendBrightnessAsync()
    {
        int asciiValue;
        int hexValue;
        // Index 0 and any index outside 1..4 use the default case, which is full brightness (99 in
        // ASCII, 0x64 in HEX).
        switch (BrightnessIndex)
        {
            case 1: asciiValue = 75; hexValue = 0x48; break; // 72
            case 2: asciiValue = 50; hexValue = 0x32; break;
            case 3: asciiValue = 25; hexValue = 0x19; break;
            case 4: asciiValue = 5; hexValue = 0x05; break;
            default: asciiValue = 99; hexValue = 0x64; break; // 100
        }

        if (IsAscii)
        {
            // The same two-digit value is passed twice to the fallback helper. The result is
            // ignored, so no event or toast follows a brightness send.
            await _messageService.SendCommandWithFallbackAsync(
                _connectionService, "J0", "50", $"{asciiValue:D2}", $"{asciiValue:D2}", default, "밝기");
        }
        else
        {
            _logService.Info($"TX: 밝기 HEX brightness=0x{hexValue:X2}");
            await _messageService.SendHexAsync(HexCommand.Brightness, new byte[] { (byte)hexValue });
        }
    }

    public event Action<bool>? LedPowerSent;
    public event Action<int>? BackgroundImageSent;
    public event Action<int>? ScreenFillSent;

    [RelayCommand]
    private async Task LedOnAsync()
    {
        bool success;
        if (IsAscii)
        {
            // LED power uses "1" for on and "0" for off in ASCII, and 0x01 and 0x00 as the single
            // HEX byte.
            success = (await _messageService.SendCommandWithFallbackAsync(
                _connectionService, "P3", "21", "1", null, default, "LED ON")).IsSuccess;
        }
        else
        {
            _logService.Info("TX: LED ON HEX 0x41 01");
            success = (await _messageService.SendHexAsync(HexCommand.LedPower,
                new byte[] { 0x01 })).IsSuccess;
        }

        if (success)
        {
            LedPowerSent?.Invoke(true);
        }
    }

    [RelayCommand]
    private async Task LedOffAsync()
    {
        bool success;
        if (IsAscii)
        {
            success = (await _messageService.SendCommandWithFallbackAsync(
                _connectionService, "P3", "21", "0", null, default, "LED OFF")).IsSuccess;
        }
        else
        {
            _logService.Info("TX: LED OFF HEX 0x41 00");
            success = (await _messageService.SendHexAsync(HexCommand.LedPower,
                new byte[] { 0x00 })).IsSuccess;
        }

        if (success)
        {
            LedPowerSent?.Invoke(false);
        }
    }

    [RelayCommand]
    private async Task SendBackgroundImageAsync()
    {
        var num = BackgroundImageNum;
        bool success;
        if (IsAscii)
        {
            // The background image number is sent as three zero-padded digits in ASCII (for
            // example 7 becomes "007") and as a single byte in HEX.
            success = (await _messageService.SendCommandWithFallbackAsync(
                _connectionService, "H4", "20", $"{num:D3}", null, default, "배경이미지")).IsSuccess;
        }
        else
        {
            _logService.Info($"TX: 배경이미지 HEX 0x4F [{num}]");
            success = (await _messageService.SendHexAsync(HexCommand.BackgroundImage, new byte[] { (byte)num })).IsSuccess;
        }

        if (success)
        {
            BackgroundImageSent?.Invoke(num);
        }
    }

    [RelayCommand]
    private async Task SendFillScreenAsync()
    {
        var colorIdx = FillColorIndex;
        bool success;
        if (IsAscii)
        {
            // ASCII sends the raw color index. HEX sends the board byte looked up by
            // FillScreenColor, which is the same table the display window uses.
            success = (await _messageService.SendCommandWithFallbackAsync(
                _connectionService, "H6", "70", $"{colorIdx}", null, default, "화면채우기")).IsSuccess;
        }
        else
        {
            byte hexColor = FillScreenColor(colorIdx);

            // The first payload byte depends on the configured bits-per-pixel setting: 0 becomes
            // 2, 2 becomes 8, and any other value becomes 3.
            var dataFormat = BitsPerPixel switch
            {
                0 => 2,
                2 => 8,
                _ => 3
            };

            _logService.Info($"TX: 화면채우기 HEX color=0x{hexColor:X2}");
            // The five-byte payload holds the format byte, the color byte, and three zero bytes.
            success = (await _messageService.SendHexAsync(HexCommand.FillScreen,
                new byte[] { (byte)dataFormat, hexColor, 0x00, 0x00, 0x00 })).IsSuccess;
        }

        if (success)
        {
            ScreenFillSent?.Invoke(colorIdx);
        }
    }

    /// <summary>화면채우기 색 번호 → 보드가 칠하는 바이트 (HEX 송출 값; 표출창도 이 표로 칠한다).</summary>
    public static byte FillScreenColor(int colorIdx) => colorIdx switch
    {
        1 => 0x07, // 녹색
        2 => 0x38, // 적색
        3 => 0x3F, // 황색
        4 => 0xC0, // 청색
        5 => 0xC7, // 자색
        6 => 0xF8, // 시안
        7 => 0xFF, // 백색
        _ => 0x00  // 흑색
    };

    public event Action<bool>? SectionEffectSent;

    [RelayCommand]
    private async Task SendSectionEffectAsync()
    {
        // 콤보: "동시표출"(N), "개별표출"(Y)
        var simultaneous = SectionEffectIndex == 0;
        // Combo index 0 means simultaneous display and sends "N". Every other index means
        // per-section display and sends "Y".
        var desc = simultaneous ? "N" : "Y";
        var label = simultaneous ? "동시표출" : "개별표출";

        // This command is sent directly with code "62" on both protocol settings, without the
        // category fallback and without checking IsAscii.
        var outcome = await _messageService.SendAsciiAsync("62", desc,
            AsciiEncoding.EucKr, default, null, true, "섹션효과");
        if (!outcome.IsSuccess)
        {
            return;
        }

        SectionEffectSent?.Invoke(simultaneous);
        DialogService.Instance.ShowToast($"섹션별 효과 설정 완료 ({label})", ToastType.Success);
    }

    [RelayCommand]
    private async Task SyncTimeAsync()
    {
        // DateTime.Now is read once, so every date and time field below comes from the same
        // moment. The day of week uses .NET numbering, where Sunday is 0.
        var now = DateTime.Now;
        var dayOfWeek = (int)now.DayOfWeek;

        bool success;
        if (IsAscii)
        {
            // yyMMdd + 요일(0~6) + HHmmss
            var asciiData = $"{now:yyMMdd}{dayOfWeek}{now:HHmmss}";
            var dateTime = now.ToString("yyMMdd");
            var time = now.ToString("HHmmss");
            // The same timestamp is sent two ways: as JSON input for the K0 category command, and
            // as a 13-character legacy string for code "30". The legacy string has the layout that
            // FormatAsciiTime parses.
            var k0Input = JsonCommand.BuildK0Input(dateTime, dayOfWeek, time);
            success = (await _messageService.SendCjsonCommandWithFallbackAsync(
                _connectionService, "K0", k0Input,
                asciiData, "30", null, default, "시간동기화")).IsSuccess;
        }
        else
        {
            // HEX sends seven bytes: year (last two digits), month, day, day of week, hour, minute
            // and second. All of them are BCD except the day of week, which is sent as a plain
            // byte.
            var data = new byte[]
            {
                ToBcd(now.Year % 100), ToBcd(now.Month), ToBcd(now.Day), (byte)dayOfWeek,
                ToBcd(now.Hour), ToBcd(now.Minute), ToBcd(now.Second)
            };
            _logService.Info($"TX: 시간동기화 HEX {now:yy-MM-dd HH:mm:ss}");
            success = (await _messageService.SendHexAsync(HexCommand.TimeSync, data)).IsSuccess;
        }

        // PC 시간을 카운트 소스로 전환 — 전송 성패 무관.
        _clockTimer.Start();

        if (success)
        {
            DialogService.Instance.ShowToast("PC 시간 전송 완료", ToastType.Success);
        }
    }

    [RelayCommand]
    private async Task ReadTimeAsync()
    {
        bool success;
        if (IsAscii)
        {
            // The ASCII reader returns null on failure, and this is turned into the "no response"
            // text shown to the user.
            var timeStr = await ReadControllerTimeAsciiAsync();
            success = timeStr is not null;
            ControllerTime = timeStr ?? "응답 없음";
        }
        else
        {
            _logService.Info("TX: 시간읽기 HEX 0x66");
            var hexResult = await _messageService.SendHexAsync(HexCommand.TimeRead, new byte[] { 0x00 });

            // The HEX reply needs at least seven bytes in the same order used by time sync. Byte
            // 3, the day of week, is skipped when building the display text.
            if (hexResult.IsSuccess && hexResult.Value?.Data is { Length: >= 7 } data)
            {
                // The year is always shown with "20" in front. For example, BCD bytes 0x25, 0x01
                // and 0x09 display as "2025-01-09".
                ControllerTime = $"20{FromBcd(data[0]):D2}-{FromBcd(data[1]):D2}-{FromBcd(data[2]):D2} " +
                               $"{FromBcd(data[4]):D2}:{FromBcd(data[5]):D2}:{FromBcd(data[6]):D2}";
                _logService.Info($"RX: 컨트롤러 시간 = {ControllerTime}");
                success = true;
            }
            else
            {
                ControllerTime = "응답 없음";
                success = false;
            }
        }

        if (success)
        {
            // 읽기 성공 → 읽은 시간을 정지 표시에 사용(PC 시간 중단)
            _clockTimer.Stop();
            // When the read succeeds, the timer is stopped and the controller's time is shown as a
            // fixed string, replacing the PC clock.
            ClockDisplayText = ControllerTime!;
            DialogService.Instance.ShowToast("컨트롤러 시간 읽기 완료", ToastType.Success);
        }
        else
        {
            _clockTimer.Start(); // 읽기 실패 → PC 시간 유지/재개
        }
    }

    /// <summary>ASCII 시간읽기 — K0 조회를 먼저 시도하고, 미지원 또는 실패 시 31 명령으로 폴백합니다.
    /// 성공 시 "YYYY-MM-DD (요일) HH:MM:SS" 문자열, 실패 시 null.</summary>
    private async Task<string?> ReadControllerTimeAsciiAsync()
    {
        // The firmware cache is filled first because ShouldUseCategoryCommand decides, based on
        // that cache, whether the K0 category read is tried at all.
        await _messageService.EnsureFirmwareCacheForReadAsync(_connectionService);

        if (_messageService.ShouldUseCategoryCommand(_connectionService))
        {
            var k0Raw = _messageService.BuildAsciiPacketDisplay("31", "");
            var k0Result = await _messageService.SendAsciiCategoryAsync(
                "K0", "", default, null, false, null, k0Raw);

            // K0 is accepted only when it is not flagged as unsupported, carries JSON, and that
            // JSON has valid date, time and day fields. Any other outcome falls through to the
            // legacy command.
            if (k0Result.IsSuccess && k0Result.Value != null)
            {
                // JSON date/time/day 추출
                if (!MessageService.IsCategoryUnsupported(k0Result.Value)
                    && k0Result.Value.Json is { } json
                    && TryFormatRtcJson(json.Fields, out var formatted))
                {
                    _logService.Info($"RX: 컨트롤러 시간 = {formatted}");
                    return formatted;
                }
                _logService.Debug("신 거부 → 구 재전송: K0 미지원('F') 또는 JSON 파싱 실패 → legacy 31");
            }
            else
            {
                _logService.Debug($"신 거부 → 구 재전송: K0 송신 실패 → legacy 31 ({k0Result.Error})");
            }
        }

        // The legacy read uses code "31" with no data. If the reply is shorter than 13 characters,
        // FormatAsciiTime returns it unchanged.
        var outcome = await _messageService.SendAsciiAsync("31", "");
        if (outcome.IsSuccess && outcome.Value is { } resp)
        {
            var raw = resp.Result + resp.Data;
            var formatted = FormatAsciiTime(raw);
            _logService.Info($"RX: 컨트롤러 시간 = {formatted}");
            return formatted;
        }
        return null;
    }

    [RelayCommand]
    public void SaveSettings()
    {
        // Only the listed properties are written back. The stored signal name is empty when the
        // selected index is outside DisplaySignalData.Signals.
        _settingService.Update(s => s with
        {
            DisplayRowSize = DisplayRows,
            DisplayColumnSize = DisplayColumns,
            BitsPerPixel = BitsPerPixel,
            HowToArrange = Arrangement.ToString(),
            PageMsgCount = PageMsgCount,
            SectionEffectIndex = SectionEffectIndex,
            IsAscii = IsAscii,
            AsciiUtf16 = UseUtf16,
            Language = Language,
            SelectedSignalIndex = SelectedSignalIndex,
            SelectedSignalName = SelectedSignalIndex >= 0 && SelectedSignalIndex < DisplaySignalData.Signals.Length
                ? DisplaySignalData.Signals[SelectedSignalIndex].Name : "",
            ColorOrderIndex = ColorOrderIndex,
            ScanOrderIndex = ScanOrderIndex,
            FontDirPath = FontFilePath,
            BrightnessIndex = BrightnessIndex,
            ThemeId = ThemeManager.Serialize(ThemeManager.Current)
        });
    }

    private void LoadSettings()
    {
        // _isLoadingSettings stays true only while the properties below are being assigned. The
        // finally block clears it even if one of the assignments throws.
        _isLoadingSettings = true;
        try
        {
            var s = _settingService.Current;

            DisplayRows = s.DisplayRowSize;
            DisplayColumns = s.DisplayColumnSize;
            BitsPerPixel = s.BitsPerPixel;
            // HowToArrange is stored as text, and if it does not parse as an integer, Arrangement
            // becomes 0.
            Arrangement = int.TryParse(s.HowToArrange, out var arr) ? arr : 0;
            PageMsgCount = s.PageMsgCount;
            SectionEffectIndex = s.SectionEffectIndex;
            IsAscii = s.IsAscii;
            UseUtf16 = s.AsciiUtf16;
            Language = s.Language;
            // The signal index is resolved from both the saved name and the saved index, not from
            // the index alone.
            SelectedSignalIndex = DisplaySignalData.ResolveSelectedIndex(s.SelectedSignalName, s.SelectedSignalIndex);
            ColorOrderIndex = s.ColorOrderIndex;
            // A saved scan order index is applied only if it falls inside ScanOrderItems.
            // Otherwise the current ScanOrderIndex is kept.
            if (ScanOrderItems.Count > s.ScanOrderIndex)
            {
                ScanOrderIndex = s.ScanOrderIndex;
            }
            FontFilePath = s.FontDirPath;
            BrightnessIndex = s.BrightnessIndex;
            AutoTransferInterval = s.AutoTransferInterval;
            ResetPageIndex = s.ResetPageIndex;
            BackgroundImageNum = s.BackgroundImageNum;
            FillColorIndex = s.FillColorIndex;
            R2UnlockKey = s.R2UnlockKey;
            ApiKey = s.ApiKey;
        }
        finally
        {
            _isLoadingSettings = false;
        }
    }

    [RelayCommand]
    private void SelectFontFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "폰트 파일 (*.fnt)|*.fnt",
            Title = "폰트 파일 선택 (같은 폴더의 ENG/KOR/USER 자동 탐색)"
        };
        if (dialog.ShowDialog() == true)
        {
            // Only the folder of the chosen file is stored, because the font step later searches
            // the whole folder for .fnt files.
            FontFilePath = System.IO.Path.GetDirectoryName(dialog.FileName) ?? "";
        }
    }

    // 폰트 파일명 — L4 CJSON, 실패 시 ASCII 95 폴백.
    // 폴더 안에 폰트 파일(.fnt)이 없으면 송신 안 함.
    [RelayCommand]
    private async Task SaveFontNamesAsync()
    {
        // Three checks stop the send, each with a warning toast: no folder set, the folder is
        // missing, or the folder has no .fnt files.
        if (string.IsNullOrWhiteSpace(FontFilePath))
        {
            DialogService.Instance.ShowToast("폰트 폴더를 먼저 선택하세요.", ToastType.Warning);
            return;
        }

        if (!Directory.Exists(FontFilePath))
        {
            DialogService.Instance.ShowToast("폰트 폴더를 찾을 수 없습니다.", ToastType.Warning);
            return;
        }

        // 선택 폴더 내 폰트명 최대 2개 추출
        var fonts = Directory.EnumerateFiles(FontFilePath, "*.fnt")
            .Select(Path.GetFileNameWithoutExtension)
            .Take(2).ToList();

        // At most two names are taken, in the order the file system lists them, and their
        // extensions are removed.
        if (fonts.Count == 0)
        {
            DialogService.Instance.ShowToast("폰트 파일(.fnt)을 찾을 수 없습니다.", ToastType.Warning);
            return;
        }

        // The legacy code "95" path can carry only one name, so only the first font is sent there.
        // The L4 JSON carries both names.
        var asciiData = fonts[0]; // ASCII 경로는 단일 name (slot 1)

        var l4Input = JsonCommand.BuildL4Input(fonts);
        var outcome = await _messageService.SendCjsonCommandWithFallbackAsync(
            _connectionService, "L4", l4Input, asciiData, "95", null, default, "폰트파일명");
        if (outcome.IsSuccess)
        {
            DialogService.Instance.ShowToast("폰트파일명 설정 완료", ToastType.Success);
        }
        else
        {
            DialogService.Instance.ShowToast("폰트파일명 설정 실패", ToastType.Error);
        }
    }

    /// <summary>
    /// Converts 0..99 to packed BCD by putting the tens digit in the high nibble. For example, 25
    /// becomes 2*16+5 = 37, which is 0x25.
    /// </summary>
    private static byte ToBcd(int val) => (byte)((val / 10 * 16) + (val % 10));
    /// <summary>
    /// This is the reverse of ToBcd: 0x25 becomes 2*10+5 = 25. It does not check that each nibble
    /// is 9 or less.
    /// </summary>
    private static int FromBcd(byte bcd) => (bcd >> 4) * 10 + (bcd & 0x0F);

    /// <summary>
    /// ASCII 시간 응답 포맷팅: "yyMMdd"(6) + 요일(1자리 0~6) + "HHmmss"(6).
    /// 결과: "2026-05-28 (목) 22:06:25". 13자 미만이면 원문 반환.
    /// </summary>
    public static string FormatAsciiTime(string data)
    {
        // The expected layout is 13 characters: six date digits, one day digit, then six time
        // digits. Any shorter input is returned unchanged.
        if (data.Length < 13)
        {
            return data;
        }

        // Character 6 is turned into an index into DowNames. A non-digit or an index out of range
        // is shown as "?".
        var dow = FormatDow(data[6] - '0');
        // Substring positions: 0-1 are the year, 2-3 the month, 4-5 the day, 7-8 the hour, 9-10
        // the minute and 11-12 the second. Characters after position 12 are ignored.
        return $"20{data.Substring(0, 2)}-{data.Substring(2, 2)}-{data.Substring(4, 2)} ({dow}) " +
               $"{data.Substring(7, 2)}:{data.Substring(9, 2)}:{data.Substring(11, 2)}";
    }

    private static string FormatDow(int dow)
    {
        // Any day index outside DowNames is shown as "?" instead of throwing.
        if (dow < 0 || dow >= DowNames.Length)
        {
            return "?";
        }
        return DowNames[dow];
    }

    /// <summary>
    /// JSON 응답의 date(yyMMdd)/time(HHmmss)/day(0~6) 필드를 "2026-05-28 (목) 22:06:25" 형식으로 조립.
    /// </summary>
    public static bool TryFormatRtcJson(
        IReadOnlyDictionary<string, JsonElement> fields, out string display)
    {
        // display is set to null on every failure path, so callers must use it only when the
        // method returns true.
        display = null!;
        if (fields == null)
        {
            return false;
        }

        // Both date and time must be JSON strings at least six characters long. Only their first
        // six characters are used.
        if (!TryGetJsonString(fields, "date", out var date) || date.Length < 6)
        {
            return false;
        }

        if (!TryGetJsonString(fields, "time", out var time) || time.Length < 6)
        {
            return false;
        }

        if (!fields.TryGetValue("day", out var dayElement))
        {
            return false;
        }

        int day;
        // The day field can be a JSON number or a numeric string. Any other kind, such as null or
        // a boolean, makes the whole result fail.
        if (dayElement.ValueKind == JsonValueKind.Number && dayElement.TryGetInt32(out var dayNumber))
        {
            day = dayNumber;
        }
        else if (dayElement.ValueKind == JsonValueKind.String && int.TryParse(dayElement.GetString(), out var dayText))
        {
            day = dayText;
        }
        else
        {
            return false;
        }

        display = $"20{date.Substring(0, 2)}-{date.Substring(2, 2)}-{date.Substring(4, 2)} ({FormatDow(day)}) " +
                  $"{time.Substring(0, 2)}:{time.Substring(2, 2)}:{time.Substring(4, 2)}";
        return true;
    }

    private static bool TryGetJsonString(
        IReadOnlyDictionary<string, JsonElement> fields, string key, out string value)
    {
        value = "";
        // Only a value whose JSON kind is String is accepted, so a date sent as a JSON number is
        // rejected.
        if (!fields.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString() ?? "";
        return true;
    }

    // ===== 보드기능설정 =====

    private static string BoardBaudLabel(int idx)
        => idx >= 0 && idx < BoardBaudTable.Length ? BoardBaudTable[idx].ToString("N0") : "?";

    /// <summary>
    /// The log text shows the index together with the baud value from the table. An index outside
    /// the table is shown as "idx(?)".
    /// </summary>
    private static string FormatBoardBaudForLog(int idx)
        => idx >= 0 && idx < BoardBaudTable.Length ? $"{idx}({BoardBaudTable[idx]})" : $"{idx}(?)";

    public event Action<int>? SerialBaudSynced;

    /// <summary>보드기능설정을 기본값으로 초기화 (인덱스는 -1, 주소는 빈칸).</summary>
    public void ResetBoardSettings()
    {
        // -1 means no selection in the combo boxes, so every board setting appears unset until the
        // next read.
        BoardDebugIndex = -1;
        BoardBh1FuncIndex = -1;
        BoardBh1BaudIndex = -1;
        BoardJ2BaudIndex = -1;
        BoardJ3BaudIndex = -1;
        BoardJ4FuncIndex = -1;
        BoardRs485Address = "";
        // 읽기 캡처도 무효화.
        _readJ2BaudIndex = _readJ3BaudIndex = _readBh1BaudIndex = _readDebugIndex = -1;
        // The option text goes back to "00" and the raw debug value goes back to 0, which are the
        // same defaults TryApplyBoardFunctionJson uses for a missing option.
        _boardOptionHex = "00";
        _boardDebugRaw = 0;
        BoardColorModeIndex = -1;
        ColorModeStatusText = "";
    }

    [RelayCommand]
    private async Task ReadBoardSettingsAsync()
    {
        // The read is tried as category "P0" or legacy "B3", with no data and with "0" passed as
        // the fallback helper's data argument.
        var outcome = await _messageService.SendCommandWithFallbackAsync(
            _connectionService, "P0", "B3", "", "0", default, "");
        // The color mode gate is refreshed even when the read fails, before any early return.
        RefreshColorModeGate();

        if (!outcome.IsSuccess || outcome.Value == null)
        {
            DialogService.Instance.ShowToast("보드기능설정 읽기 실패", ToastType.Error);
            return;
        }

        _logService.Debug($"보드기능설정 읽기 경로: {(outcome.Value.Protocol == DispatchProtocol.Category ? "신 P0" : "구 B3")}");

        var payload = outcome.Value.Payload?.Trim();
        if (string.IsNullOrEmpty(payload))
        {
            DialogService.Instance.ShowToast("응답 데이터가 없습니다.", ToastType.Warning);
            return;
        }

        // A payload starting with "{" is treated as a P0 JSON reply. Anything else is parsed as
        // the legacy comma-separated list.
        if (payload.StartsWith('{'))
        {
            if (!TryApplyBoardFunctionJson(outcome.Value.CategoryResponse, payload))
            {
                _logService.Warn($"보드기능설정 읽기 — 응답 형식이 올바르지 않습니다(버전/msgType 불일치 또는 비표준 JSON): {payload}");
                DialogService.Instance.ShowToast("보드기능설정 응답 형식이 올바르지 않습니다.", ToastType.Warning);
                return;
            }
        }
        else
        {
            if (!payload.Contains(','))
            {
                DialogService.Instance.ShowToast("응답 데이터가 없습니다.", ToastType.Warning);
                return;
            }

            // 디버깅(hex), BH1모드, J4모드, J2속도, J3속도, BH1속도[, RS485주소]
            var fields = payload.Split(',');
            // With fewer than six fields the method returns with only a warning log and no toast.
            // The _read* fields keep their earlier values.
            if (fields.Length < 6)
            {
                _logService.Warn($"보드기능설정 읽기 — 필드 부족: {payload}");
                return;
            }

            // The debug field is hexadecimal and is limited to 0..15. Every other field is decimal
            // and limited to 0..7. A field that does not parse leaves its property unchanged.
            if (int.TryParse(fields[0].Trim(), NumberStyles.HexNumber, null, out var debug))
            {
                BoardDebugIndex = Math.Clamp(debug, 0, 15);
            }
            if (int.TryParse(fields[1].Trim(), out var bh1Func))
            {
                BoardBh1FuncIndex = Math.Clamp(bh1Func, 0, 7);
            }
            if (int.TryParse(fields[2].Trim(), out var j4Func))
            {
                BoardJ4FuncIndex = Math.Clamp(j4Func, 0, 7);
            }
            if (int.TryParse(fields[3].Trim(), out var j2Baud))
            {
                BoardJ2BaudIndex = Math.Clamp(j2Baud, 0, 7);
            }
            if (int.TryParse(fields[4].Trim(), out var j3Baud))
            {
                BoardJ3BaudIndex = Math.Clamp(j3Baud, 0, 7);
            }
            if (int.TryParse(fields[5].Trim(), out var bh1Baud))
            {
                BoardBh1BaudIndex = Math.Clamp(bh1Baud, 0, 7);
            }
            // The RS485 address is optional as a seventh field, and is kept as text.
            if (fields.Length >= 7)
            {
                BoardRs485Address = fields[6].Trim();
            }
        }

        // These values are recorded only after a successful parse, from either the JSON path or
        // the legacy path.
        _readJ2BaudIndex = BoardJ2BaudIndex;
        _readJ3BaudIndex = BoardJ3BaudIndex;
        _readBh1BaudIndex = BoardBh1BaudIndex;
        _readDebugIndex = BoardDebugIndex;

        _logService.Info($"보드기능설정 읽기 완료: 디버깅={BoardDebugIndex}, BH1(10핀)모드={BoardBh1FuncIndex}, " +
                         $"J4(4핀)모드={BoardJ4FuncIndex}, J2(RS232)속도={FormatBoardBaudForLog(BoardJ2BaudIndex)}, " +
                         $"J3(TTL)속도={FormatBoardBaudForLog(BoardJ3BaudIndex)}, BH1(10핀)속도={FormatBoardBaudForLog(BoardBh1BaudIndex)}, " +
                         $"RS485주소={BoardRs485Address}");
        DialogService.Instance.ShowToast("보드기능설정 읽기 완료", ToastType.Success);
    }

    /// <summary>P0 JSON 응답(버전 2)을 보드기능설정 필드에 반영합니다.</summary>
    private bool TryApplyBoardFunctionJson(AsciiCategoryResult? categoryResult, string json)
    {
        // The reply must come from a category response whose message type is exactly "P0".
        // Otherwise the caller treats it as a malformed reply.
        if (categoryResult is null || !string.Equals(categoryResult.Parsed.MsgType, "P0", StringComparison.Ordinal))
        {
            return false;
        }

        // The P0 reply is parsed with the P7 response parser, and only version 2 is accepted.
        var response = JsonCommand.ParseP7Response(json);
        if (response is null)
        {
            return false;
        }

        if (response.Version != 2)
        {
            return false;
        }

        // The full debug value is kept in _boardDebugRaw, while the combo box gets only its low
        // nibble. For example, "1A" gives a raw value of 26 and index 10.
        if (int.TryParse(response.Debug, NumberStyles.HexNumber, null, out var debugRaw))
        {
            _boardDebugRaw = debugRaw;
            BoardDebugIndex = debugRaw & 0x0F;
        }

        BoardBh1FuncIndex = Math.Clamp(response.Fn10, 0, 7);
        BoardJ4FuncIndex = Math.Clamp(response.Fn4, 0, 7);
        BoardJ2BaudIndex = Math.Clamp(response.Baud232, 0, 7);
        BoardJ3BaudIndex = Math.Clamp(response.BaudTtl, 0, 7);
        BoardBh1BaudIndex = Math.Clamp(response.Baud485, 0, 7);
        BoardRs485Address = response.Address.ToString();
        // A blank option becomes "00", and any other option is trimmed.
        _boardOptionHex = string.IsNullOrWhiteSpace(response.Option) ? "00" : response.Option.Trim();
        return true;
    }

    /// <summary>보드기능설정 쓰기 응답이 정상 확인인지 판정합니다.</summary>
    public static bool IsBoardFunctionWriteConfirmed(DispatchedResponse? dispatched)
    {
        if (dispatched is null)
        {
            return false;
        }

        // Legacy replies are judged only by the dispatch success flag. Category replies go through
        // the stricter checks below.
        if (dispatched.Protocol == DispatchProtocol.Legacy)
        {
            return dispatched.IsSuccess;
        }

        var category = dispatched.CategoryResponse;
        if (category is null)
        {
            return false;
        }

        if (!string.Equals(category.Parsed.MsgType, "P0", StringComparison.Ordinal))
        {
            return false;
        }

        // A JSON reply is confirmed only if it parses as a version 2 P7 response.
        if (category.IsJson)
        {
            var parsed = JsonCommand.ParseP7Response(category.Json.RawJson);
            return parsed is not null && parsed.Version == 2;
        }

        var raw = (category.Parsed.Result + category.Parsed.Data).Trim();
        // Plain replies of exactly "1" or "2" are rejected before the general classification.
        if (raw == "1" || raw == "2")
        {
            return false;
        }

        // Any other plain reply must classify as an Ack to count as confirmed.
        return AsciiAck11a.Classify(category, raw) == AsciiAckKind.Ack;
    }
}
