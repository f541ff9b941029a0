using System;
using System.Collections.Immutable;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.Services;
using DibdProtocol.Protocol;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using Sys = System;

namespace DalnoDex.Desktop.ViewModels;

/* 설정 ViewModel (설정 탭 UI 바인딩). 화면구성 전송과 적용된 크기 확인을 담당하며,
 * 명령 실행 로직은 Services.MessageService에 위임한다. */
public partial class SettingsViewModel : ObservableObject
{
    // 화면구성 부가 축: 화소/라인, 모듈 종류, 색 순서.
    private static readonly SignalFilter.Field[] ExtraAxes = { SignalFilter.Field.PixelsPerLine, SignalFilter.Field.ModuleType, SignalFilter.Field.ColorOrder };

    // DayOfWeek 인덱스(일=0..토=6)로 한글 요일 이름을 조회하기 위한 정적 테이블.
    private static readonly string[] DowNames = { "일", "월", "화", "수", "목", "금", "토" };
    // 보드 Baud 코드표 (0=9600, ..., 7=921600).
    private static readonly int[] BoardBaudTable = { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };

    /// <summary>입력 검증을 위한 유틸리티 메서드: 문자열을 정수로 변환, 실패 시 fallback 반환.</summary>
    internal static int ParseIntOrDefault(string text, int fallback = 0)
    {
        // Parses with the current culture and never throws.
        if (!System.Int32.TryParse(text, out int v))
            return fallback;
        return v;
    }

    /// <summary>진행 중인 작업의 상태 메시지를 업데이트하는 공통 메서드</summary>
    internal static void ReportProgress(string msg)
    {
        DialogService.Instance.UpdateProgressMessage(msg);
    }

    /* 화면구성 전송: ASCII 모드는 H0 CJSON/ASCII 경로, 그 외에는 HEX 명령으로 단·열·배치를 보내고
     * 실제 적용된 크기를 확인해 요청과 다르면 안내 후 설정을 실제 값으로 맞춘다. */
    [RelayCommand]
    public async System.Threading.Tasks.Task SendScreenLayoutSetup()
    {
        // Saving first persists the requested size even if the send fails.
        SaveSettings();
        int rows = DisplayRows, cols = DisplayColumns, lay = Arrangement;
        // Index 0 maps to code 2, index 2 to code 8, and every other index (including 1) to 3.
        int bpp = BitsPerPixel switch { 0 => 2, 2 => 8, _ => 3 };

        int ar = rows, ac = cols; // 실제 적용된 단·열(확인 전에는 요청값)
        bool sizeMismatch = false; // 확인된 적용 크기가 요청과 다른지
        bool sendSucceeded = false; // 전송 성공 여부
        bool isSizeVerifyResponseParsed = false; // 크기 회신이 파싱 가능한 응답으로 확인됐는지
        bool sizeVerifyInconclusive = false; // 적용값 확인을 시도했으나 확인하지 못함
        if (IsAscii)
        {
            // Example: rows 2, cols 10, lay 1 gives "02101". The layout digit is not padded here.
            string rowsCols = rows.ToString("D2") + cols.ToString("D2") + lay;
            int h = cols * 16, v = rows * 16; // 정수 = 모듈수 × 16
            string json = JsonCommand.BuildH0Input(h, v, lay);
            // Same example: "0160" + "0032" + "01" gives "0160003201", the HHHHVVVV[LL] form that
            // the reply parser reads back.
            string ascii = h.ToString("D4") + v.ToString("D4") + lay.ToString("D2");
            var sendResult = await _messageService.SendCjsonCommandWithFallbackAsync(_connectionService, "H0", json, ascii, "40", rowsCols, category: "화면구성");
            sendSucceeded = sendResult.IsSuccess;
            if (sendResult.IsSuccess && sendResult.Value is { } resp)
            {
                string payload = resp.Payload;
                // 응답에서 실제 적용된 모듈 단·열을 읽는다: CJSON Data → Positional → Legacy(앞 4자리 단·열).
                if (resp.Protocol == DispatchProtocol.Category
                    && resp.CategoryResponse is { IsJson: true } cr
                    && cr.IsNetworkTransport)
                {
                    // The JSON reply is read only over a network transport. Other Category replies
                    // fall through to the positional parse.
                    if (TryModulesFromH0Json(resp.CategoryResponse.Json.RawJson, 16) is { } m)
                    {
                        (ar, ac) = m;
                        sizeMismatch = ar != rows || ac != cols;
                        isSizeVerifyResponseParsed = true;
                    }
                }
                else if (resp.Protocol == DispatchProtocol.Category
                    && TryModulesFromH0Positional(payload, 16) is { } p)
                {
                    (ar, ac) = p;
                    sizeMismatch = ar != rows || ac != cols;
                    isSizeVerifyResponseParsed = true;
                }
                else if (resp.Protocol == DispatchProtocol.Legacy
                    && payload.Length >= 4
                    && int.TryParse(payload.AsSpan(0, 2), out int legacyRows)
                    && int.TryParse(payload.AsSpan(2, 2), out int legacyCols)
                    && legacyRows > 0 && legacyCols > 0)
                {
                    // The legacy reply carries rows then columns, two digits each. Zero or
                    // unparsable values leave the request values in place.
                    ar = legacyRows;
                    ac = legacyCols;
                    sizeMismatch = ar != rows || ac != cols;
                    isSizeVerifyResponseParsed = true;
                }
                // 응답으로 적용값을 확인하지 못했으면 H0 읽기 요청으로 실제 적용값을 조회한다.
                if (ShouldReadBackAppliedSize(resp.Protocol, isSizeVerifyResponseParsed))
                {
                    // suffix 값 없는 읽기형 요청을 사용한다(값을 붙이면 설정 명령이 된다).
                    var readResult = await _messageService.SendAsciiCategoryAsync(
                        "H0", "", default, TimeSpan.FromSeconds(2), category: "화면구성 적용값 확인");
                    AsciiCategoryResult? info = readResult.IsSuccess ? readResult.Value : null;
                    var (outcome, applied) = ClassifyScreenSizeReadBack(
                        info?.Parsed.MsgType,
                        info?.Parsed.Result,
                        info?.Parsed.Data,
                        info?.Json?.RawJson,
                        16);
                    switch (outcome)
                    {
                    // Applied is used only together with a size. Anything else falls to the
                    // inconclusive branch.
                    case ScreenSizeReadBackOutcome.Applied when applied is { } size:
                        (ar, ac) = size;
                        sizeMismatch = ar != rows || ac != cols;
                        break;
                    // Unsupported does not set the inconclusive flag, so the success toast
                    // follows.
                    case ScreenSizeReadBackOutcome.Unsupported:
                        _logService.Info("이 펌웨어는 화면구성 적용값 회신(H0 읽기)을 지원하지 않음 — 클램프 여부는 '펌웨어 정보'로 확인");
                        break;
                    default:
                        sizeVerifyInconclusive = true;
                        _logService.Warn("화면구성 적용값 확인 실패(H0 읽기 무응답/파싱 실패) — '펌웨어 정보'로 실제 단·열을 확인하세요");
                        break;
                    }
                }
            }
        }
        else
        {
            // HEX 경로: bpp 코드, 단, 열, 배치, 예약(0), 서브명령(0xF1)
            byte[] hexData = new byte[] { (byte)bpp, (byte)rows, (byte)cols, (byte)lay, 0x00, 0xF1 };
            _logService.Info($"TX: 화면구성 HEX rows={rows} cols={cols} bpp=0x{bpp:X2} layout={lay}");
            var sendHexResult = await _messageService.SendHexAsync(HexCommand.ConfigSetup, hexData);
            sendSucceeded = sendHexResult.IsSuccess;
            // The reply is accepted only if it echoes 0xF1 and has at least 3 bytes. The HEX path
            // never marks the result inconclusive.
            if (sendHexResult.IsSuccess && sendHexResult.Value is { } hexRes
                && hexRes.Data.Length >= 3 && hexRes.Data[0] == 0xF1)
            {
                int hexRows = hexRes.Data[1], hexCols = hexRes.Data[2];
                if (hexRows > 0 && hexCols > 0)
                {
                    ar = hexRows;
                    ac = hexCols;
                    sizeMismatch = ar != rows || ac != cols;
                }
            }
        }

        // 실제 적용 크기가 요청과 다르면 안내하고 설정을 실제 값으로 덮어쓴다.
        if (sizeMismatch)
        {
            // Example: a request of 4×20 = 80 applied as 4×16 = 64 is reported as clamped. An
            // equal area such as 2×40 gets the "differs" wording.
            bool sizeClamped = ar * ac < rows * cols;
            await DialogService.Instance.ShowAlertAsync(
                "전광판 크기 조정",
                (sizeClamped
                    ? "컨트롤러가 지원하는 최대 크기를 초과해 줄여서 적용됐습니다.\n\n"
                    : "전광판에 적용된 크기가 요청과 다릅니다.\n\n") +
                $"요청: {rows}단 {cols}열\n" +
                $"실제: {ar}단 {ac}열\n\n" +
                "실제 설정값으로 조정됩니다.",
                AlertType.Warning);
            // Overwriting and then saving keeps stored settings equal to what the board actually
            // applied.
            DisplayRows = ar;
            DisplayColumns = ac;
            SaveSettings();
            _logService.Info($"화면 크기 자동 조정: {rows}×{cols} → {ar}×{ac}");
        }
        else if (sendSucceeded && sizeVerifyInconclusive)
        {
            // 전송은 성공했으나 적용값을 확인할 수단이 없었음 → 미달 여부 "못 확인"만 안내한다.
            DialogService.Instance.ShowToast("화면 크기 전송됨 — 적용값 확인 실패. '펌웨어 정보'로 실제 단·열을 확인하세요.", ToastType.Warning);
        }
        else if (sendSucceeded)
        {
            DialogService.Instance.ShowToast("화면 크기 설정 완료", ToastType.Success);
        }
        // The events fire after any size overwrite above, so handlers read the applied rows and
        // columns.
        if (sendSucceeded)
        {
            ScreenSizeApplied?.Invoke();
            ScreenSizeSent?.Invoke();
        }
    }

    /// <summary>H0 읽기로 적용된 화면 크기를 확인한 결과</summary>
    internal enum ScreenSizeReadBackOutcome
    {
        Applied = 0,
        Unsupported = 1,
        Unverified = 2,
    }
}

// InfoTextSectionData: ViewModels/InfoTextSectionData.cs (서비스·도우미도 쓰므로 따로 빌드)
