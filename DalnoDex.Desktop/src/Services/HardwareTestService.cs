/*
 * Runs a fixed set of hardware checks against a display board and turns each outcome into a
 * TestResult. Every test method starts a stopwatch, sends one command through MessageService, and
 * maps a transport failure, a wrong reply or any thrown exception to a failed result instead of
 * letting it propagate. The display and fill-screen tests also wait, capture a webcam frame
 * through VisualVerificationService and score it against a stored golden image. If there is no
 * capture, they pass on the send alone. The two suite methods run ordered lists of these tests one
 * after another, report percentage progress and log each result; the only shared state is the
 * three injected services.
 */
using System.Diagnostics;
using DalnoDex.Desktop.Helpers;
using DibdProtocol.Codec;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 보드 자동 테스트 서비스
/// 시간동기화, 텍스트표출, 리셋, Echo 등 자동 테스트
/// </summary>
public class HardwareTestService
{
    /// <summary>
    /// Injected once and never reassigned; all tests send through this one MessageService, so the
    /// suites run their tests strictly in sequence rather than concurrently.
    /// </summary>
    private readonly MessageService _messageService;
    private readonly VisualVerificationService _visualService;
    private readonly LogService _log;

    public HardwareTestService(
        MessageService messageService,
        VisualVerificationService visualService,
        LogService log)
    {
        _messageService = messageService;
        _visualService = visualService;
        _log = log;
    }

    /// <summary>T01: Echo 테스트</summary>
    public async Task<TestResult> RunEchoTest(CancellationToken ct = default)
    {
        // Started before the send so Duration covers the whole round trip, including the exception
        // path.
        var sw = Stopwatch.StartNew();
        try
        {
            // The reply must decode to exactly these ten ASCII digits; a shorter, longer or padded
            // reply fails the test.
            byte[] echo = "0123456789"u8.ToArray();
            var result = await _messageService.SendHexAsync(HexCommand.Echo, echo, ct);

            if (!result.IsSuccess)
                return TestResult.Fail("T01", sw.Elapsed, $"전송 실패: {result.Error}");

            string responseText = System.Text.Encoding.ASCII.GetString(result.Value.Data);
            bool match = responseText == "0123456789";
            return match
                ? TestResult.Pass("T01", sw.Elapsed, "Echo 응답 일치")
                : TestResult.Fail("T01", sw.Elapsed, $"응답 불일치: '{responseText}'");
        }
        catch (Exception ex)
        {
            // Catches everything, including OperationCanceledException from ct, so a cancelled
            // echo is reported as a failure rather than thrown.
            return TestResult.Fail("T01", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T02: 텍스트 표출 테스트 (Hex)</summary>
    public async Task<TestResult> RunDisplayTest(
        string text,
        CancellationToken ct = default)
    {
        // Duration here also includes the fixed 2-second wait and the webcam capture and
        // comparison time.
        var sw = Stopwatch.StartNew();
        try
        {
            // 텍스트 표출 커맨드 구성
            byte[] frame = new byte[] {
                0x00,0x00, 99, 0x01,0x00, 3, 1,0,0,0, 2,0,0,0,0,0
            };
            // EUC-KR 인코딩 사용
            byte[] textBytes = EncodingConverter.ToEucKr(text);

            // The command buffer is the fixed frame, one extra byte, then the EUC-KR text; the
            // text keeps its encoded byte length, so Korean characters take two bytes each.
            byte[] textCmd = new byte[frame.Length + 1 + textBytes.Length];
            frame.CopyTo(textCmd, 0);
            // The marker byte and the text are placed at offsets taken from MessagePayloadBuilder
            // rather than computed from frame.Length, so these constants decide where they land.
            textCmd[MessagePayloadBuilder.HeaderLength] = 0x07;
            textBytes.CopyTo(textCmd, MessagePayloadBuilder.TextOffset);

            var result = await _messageService.SendHexAsync(HexCommand.DisplayText, textCmd, ct);
            if (!result.IsSuccess)
                return TestResult.Fail("T02", sw.Elapsed, $"전송 실패: {result.Error}");

            // 시각 검증
            await Task.Delay(2000, ct);
            // Camera index 0 is used; a null path means no image was captured. The test then
            // passes on the successful send alone, with no SSIM score.
            string? capturePath = _visualService.CaptureWebcam(0, "T02_display");
            if (capturePath == null)
                return TestResult.Pass("T02", sw.Elapsed, "전송 성공 (웹캠 없음 — 시각 검증 생략)");

            string goldenPath = _visualService.GetGoldenPath("T02_display");
            var (passed, score, diffPath) = _visualService.CompareWithGolden(capturePath, goldenPath);

            // Only this path and the matching fill-screen path set SsimScore and CapturePath; the
            // message shows the score to four decimals and adds the diff image path only when the
            // comparison produced one.
            return new TestResult(
                "T02", passed, sw.Elapsed,
                $"SSIM={score:F4}{(diffPath != null ? ", diff=" + diffPath : "")}",
                score, capturePath);
        }
        catch (Exception ex)
        {
            // Also reached if cancellation interrupts the 2-second delay, so the test records a
            // failure and does not throw.
            return TestResult.Fail("T02", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T03: 밝기 조절 테스트 (Hex)</summary>
    public async Task<TestResult> RunBrightnessTest(
        int level,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The int is cast to a single byte with no range check; values outside 0–255 wrap,
            // e.g. 300 becomes 44, while the message still reports 300.
            var result = await _messageService.SendHexAsync(
                HexCommand.SetBrightness, [(byte)level], ct);
            return result.IsSuccess
                ? TestResult.Pass("T03", sw.Elapsed, $"밝기 {level} 설정 성공")
                : TestResult.Fail("T03", sw.Elapsed, $"밝기 설정 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T03", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T04: 시간 읽기 테스트</summary>
    public async Task<TestResult> RunTimeReadTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Sends the ASCII command "31" with an empty body in EUC-KR mode; any successful reply
            // passes, because its content is not checked.
            var result = await _messageService.SendAsciiAsync("31", "", AsciiEncoding.EucKr, ct);
            if (!result.IsSuccess)
                return TestResult.Fail("T04", sw.Elapsed, $"시간 읽기 실패: {result.Error}");

            return TestResult.Pass("T04", sw.Elapsed, $"시간 응답: {result.Value.Data}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T04", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T05: LED 화면 채우기 테스트 (Hex)</summary>
    public async Task<TestResult> RunFillScreenTest(
        int color,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // As with brightness, the color is truncated to one byte before sending.
            var result = await _messageService.SendHexAsync(
                HexCommand.FillScreen, [(byte)color], ct);
            if (!result.IsSuccess)
                return TestResult.Fail("T05", sw.Elapsed, $"화면 채우기 실패: {result.Error}");

            // A shorter 1.5-second settle time than the text test before the frame is captured.
            await Task.Delay(1500, ct);
            // The color is part of the capture name and the golden name, so each fill color is
            // compared against its own reference image, e.g. color 7 uses "T05_fill_7".
            string? capturePath = _visualService.CaptureWebcam(0, $"T05_fill_{color}");
            if (capturePath == null)
                return TestResult.Pass("T05", sw.Elapsed, "전송 성공 (웹캠 없음 — 시각 검증 생략)");

            string goldenPath = _visualService.GetGoldenPath($"T05_fill_{color}");
            var (passed, score, _) = _visualService.CompareWithGolden(capturePath, goldenPath);

            return new TestResult("T05", passed, sw.Elapsed,
                $"color={color}, SSIM={score:F4}", score, capturePath);
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T05", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T06: LED 전원 제어 테스트</summary>
    public async Task<TestResult> RunLedPowerTest(
        byte onOff,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await _messageService.SendHexAsync(
                HexCommand.LedPower, [onOff], ct);
            // Only the value 0x01 is labelled ON in the message; every other byte, not just 0x00,
            // is labelled OFF.
            return result.IsSuccess
                ? TestResult.Pass("T06", sw.Elapsed, $"LED 전원 {(onOff == 0x01 ? "ON" : "OFF")} 성공")
                : TestResult.Fail("T06", sw.Elapsed, $"LED 전원 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T06", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T07: 버전 정보 읽기 (V3)</summary>
    public async Task<TestResult> RunReadVersionV3Test(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Sends an empty payload; success depends only on the send result, and the reply bytes
            // are shown as hex without being parsed.
            var result = await _messageService.SendHexAsync(
                HexCommand.ReadVersion, [], ct);
            return result.IsSuccess
                ? TestResult.Pass("T07", sw.Elapsed, $"V3 버전: {EncodingConverter.BytesToHex(result.Value.Data)}")
                : TestResult.Fail("T07", sw.Elapsed, $"버전 읽기 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T07", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T08: 버전 정보 읽기 (V5)</summary>
    public async Task<TestResult> RunReadVersionV5Test(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Same as the V3 read but with the V5 command; the reply is again shown only as hex.
            var result = await _messageService.SendHexAsync(
                HexCommand.ReadVersionV5, [], ct);
            return result.IsSuccess
                ? TestResult.Pass("T08", sw.Elapsed, $"V5 버전: {EncodingConverter.BytesToHex(result.Value.Data)}")
                : TestResult.Fail("T08", sw.Elapsed, $"버전 읽기 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T08", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T09: CDS 센서 읽기</summary>
    public async Task<TestResult> RunCdsSensorTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The ReadStatus reply is passed to FormatCdsStatus; any successful reply passes,
            // however short it is.
            var result = await _messageService.SendHexAsync(
                HexCommand.ReadStatus, [], ct);
            return result.IsSuccess
                ? TestResult.Pass("T09", sw.Elapsed, FormatCdsStatus(result.Value.Data))
                : TestResult.Fail("T09", sw.Elapsed, $"CDS 읽기 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T09", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>CDS 상태 바이트 배열을 사람이 읽을 수 있는 형식으로 변환</summary>
    public static string FormatCdsStatus(byte[]? data)
    {
        // Replies that are null or shorter than three bytes are shown as a hex dump instead, with
        // null replaced by an empty array.
        if (data == null || data.Length < 3)
            return $"CDS 센서: {EncodingConverter.BytesToHex(data ?? [])}";

        // Only the first three bytes are read and any extra bytes are ignored; e.g. [1, 40, 60]
        // gives auto ON, sensor 40%, brightness 60%.
        bool auto = data[0] != 0;
        int readout = data[1];
        int brightness = data[2];
        return $"자동: {(auto ? "ON" : "OFF")}, 센서: {readout}%, 밝기: {brightness}%";
    }

    /// <summary>T10: 보드 정보 읽기</summary>
    public async Task<TestResult> RunBoardInfoTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await _messageService.SendHexAsync(
                HexCommand.ReadBoardInfo, [], ct);
            return result.IsSuccess
                ? TestResult.Pass("T10", sw.Elapsed, $"보드 정보: {EncodingConverter.BytesToHex(result.Value.Data)}")
                : TestResult.Fail("T10", sw.Elapsed, $"보드 정보 읽기 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T10", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T11: 보드 시간 동기화</summary>
    public async Task<TestResult> RunSyncTimeTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Local time, not UTC, is sent to the board.
            var now = DateTime.Now;
            // Seven bytes: two-digit year, month, day, hour, minute, second, and the .NET
            // DayOfWeek value (Sunday = 0 through Saturday = 6). E.g. Friday 2025-03-14 09:05:30
            // becomes [25, 3, 14, 9, 5, 30, 5].
            byte[] timeData = new byte[]
            {
                (byte)(now.Year - 2000),
                (byte)now.Month,
                (byte)now.Day,
                (byte)now.Hour,
                (byte)now.Minute,
                (byte)now.Second,
                (byte)now.DayOfWeek
            };

            var result = await _messageService.SendHexAsync(
                HexCommand.SyncTime, timeData, ct);
            return result.IsSuccess
                ? TestResult.Pass("T11", sw.Elapsed, $"시간 동기화 성공")
                : TestResult.Fail("T11", sw.Elapsed, $"시간 동기화 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T11", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T12: 화면 크기 설정</summary>
    public async Task<TestResult> RunSetScreenSizeTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The values are fixed, so this test always sends the same size regardless of the
            // connected board.
            byte[] size = { 0x02, 0x06 }; // 2행 6열
            var result = await _messageService.SendHexAsync(
                HexCommand.SetScreenSize, size, ct);
            return result.IsSuccess
                ? TestResult.Pass("T12", sw.Elapsed, "화면 크기 설정 성공 (2x6)")
                : TestResult.Fail("T12", sw.Elapsed, $"화면 크기 설정 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T12", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T13: D-Day 설정</summary>
    public async Task<TestResult> RunSetDDayTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The target date is always 100 days after the local date; e.g. from 2025-01-01 it is
            // 2025-04-11, sent as [25, 4, 11] after subtracting 2000 from the year.
            var target = DateTime.Now.AddDays(100);
            byte[] ddayData = new byte[]
            {
                (byte)(target.Year - 2000),
                (byte)target.Month,
                (byte)target.Day
            };
            var result = await _messageService.SendHexAsync(
                HexCommand.DDaySet, ddayData, ct);
            return result.IsSuccess
                ? TestResult.Pass("T13", sw.Elapsed, $"D-Day 설정 성공: {target:yyyy-MM-dd}")
                : TestResult.Fail("T13", sw.Elapsed, $"D-Day 설정 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T13", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T14: 리셋 모드 테스트</summary>
    public async Task<TestResult> RunResetModeTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The payload is one zero byte (new byte[1]), not an empty array.
            var result = await _messageService.SendHexAsync(
                HexCommand.ResetMode, new byte[1], ct);
            return result.IsSuccess
                ? TestResult.Pass("T14", sw.Elapsed, $"리셋 모드 성공")
                : TestResult.Fail("T14", sw.Elapsed, $"리셋 모드 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T14", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T15: 자동 전원 스케줄 테스트</summary>
    public async Task<TestResult> RunAutoPowerScheduleTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The four bytes are sent as-is; the board's reply is not inspected, only whether the
            // send succeeded.
            byte[] schedule = { 0x06, 0x00, 0x16, 0x00 }; // 06:00~22:00
            var result = await _messageService.SendHexAsync(
                HexCommand.AutoPowerSchedule, schedule, ct);
            return result.IsSuccess
                ? TestResult.Pass("T15", sw.Elapsed, $"자동 전원 스케줄 설정 성공")
                : TestResult.Fail("T15", sw.Elapsed, $"스케줄 설정 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T15", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T16: 전체 페이지 삭제</summary>
    public async Task<TestResult> RunDeleteAllPagesTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Sends an empty payload. In the full suite this runs after the display and fill
            // tests, so their images were already captured before the pages were cleared.
            var result = await _messageService.SendHexAsync(
                HexCommand.DeleteAllPages, [], ct);
            return result.IsSuccess
                ? TestResult.Pass("T16", sw.Elapsed, $"전체 페이지 삭제 성공")
                : TestResult.Fail("T16", sw.Elapsed, $"페이지 삭제 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T16", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>T17: 시간 읽기 (HEX 커맨드)</summary>
    public async Task<TestResult> RunReadTimeHexTest(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Unlike the ASCII time read in T04, this uses the hex command and shows the raw reply
            // bytes as hex.
            var result = await _messageService.SendHexAsync(
                HexCommand.ReadTime, [], ct);
            return result.IsSuccess
                ? TestResult.Pass("T17", sw.Elapsed, $"시간: {EncodingConverter.BytesToHex(result.Value.Data)}")
                : TestResult.Fail("T17", sw.Elapsed, $"시간 읽기 실패: {result.Error}");
        }
        catch (Exception ex)
        {
            return TestResult.Fail("T17", sw.Elapsed, $"예외: {ex.Message}");
        }
    }

    /// <summary>전체 자동 테스트 실행 - 17개 테스트</summary>
    public async Task<List<TestResult>> RunFullTestSuite(
        CancellationToken ct = default,
        IProgress<int>? progress = null)
    {
        var results = new List<TestResult>();

        // The order here is the execution order; the ID strings inside each result come from the
        // test method, not from the array position.
        Func<CancellationToken, Task<TestResult>>[] tests =
        [
            RunEchoTest,
            ct => RunDisplayTest("Hello", ct),
            ct => RunBrightnessTest(50, ct),
            RunTimeReadTest,
            ct => RunFillScreenTest(0x07, ct),
            ct => RunLedPowerTest(0x01, ct),
            RunReadVersionV3Test,
            RunReadVersionV5Test,
            RunCdsSensorTest,
            RunBoardInfoTest,
            RunSyncTimeTest,
            RunSetScreenSizeTest,
            RunSetDDayTest,
            RunResetModeTest,
            RunAutoPowerScheduleTest,
            RunDeleteAllPagesTest,
            RunReadTimeHexTest
        ];

        for (int i = 0; i < tests.Length; i++)
        {
            // This check sits outside any try, so cancellation between tests throws out of the
            // suite and discards the results already collected. Cancellation during a test becomes
            // that test's Fail result instead.
            ct.ThrowIfCancellationRequested();
            _log.Info($"테스트 실행 중: {i + 1}/{tests.Length}");
            // Each test is awaited before the next starts, so commands never overlap on the shared
            // MessageService.
            var result = await tests[i](ct);
            results.Add(result);
            // Integer percentage after each test; with 17 tests the reports run 5, 11, 17, … and
            // reach 100 only after the last one.
            progress?.Report((i + 1) * 100 / tests.Length);
            _log.Info($"  [{(result.Passed ? "PASS" : "FAIL")}] {result.TestId}: {result.Message}");
        }

        // Failures never stop the loop, so the total always covers every test that ran.
        int passed = results.Count(r => r.Passed);
        _log.Info($"테스트 완료: {passed}/{results.Count} 통과");
        return results;
    }

    /// <summary>단일 IP 대상 UDP 자동 테스트 실행</summary>
    public async Task<List<TestResult>> RunUdpTestSuite(
        string ip,
        CancellationToken ct = default,
        IProgress<int>? progress = null)
    {
        // Follows the same sequential loop, progress and cancellation rules as RunFullTestSuite,
        // with a shorter list.
        var results = new List<TestResult>();

        // UDP에 적합한 핵심 테스트만 선별
        Func<CancellationToken, Task<TestResult>>[] tests =
        [
            RunEchoTest,
            RunReadVersionV3Test,
            RunReadVersionV5Test,
            RunCdsSensorTest,
            RunBoardInfoTest,
            RunReadTimeHexTest,
            ct => RunBrightnessTest(50, ct),
            ct => RunDisplayTest("UDP Test", ct),
        ];

        // The ip value appears only in these log lines; the tests themselves send through the
        // injected MessageService.
        _log.Info($"UDP 테스트 시작: {ip}");
        for (int i = 0; i < tests.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            _log.Info($"UDP 테스트 실행 중: {i + 1}/{tests.Length} ({ip})");
            var result = await tests[i](ct);
            results.Add(result);
            // With 8 tests the progress steps are 12, 25, 37, 50, 62, 75, 87, 100.
            progress?.Report((i + 1) * 100 / tests.Length);
            _log.Info($"  [{(result.Passed ? "PASS" : "FAIL")}] {result.TestId}: {result.Message}");
        }

        // The pass count is logged together with the ip so runs against different boards can be
        // told apart in the log.
        int passed = results.Count(r => r.Passed);
        _log.Info($"UDP 테스트 완료 ({ip}): {passed}/{results.Count} 통과");
        return results;
    }
}

/// <summary>테스트 결과</summary>
public record TestResult(
    string TestId,
    bool Passed,
    TimeSpan Duration,
    string Message,
    double? SsimScore = null,
    string? CapturePath = null)
{
    /// <summary>
    /// Pass and Fail leave SsimScore and CapturePath null; only the visual tests fill those in
    /// through the full constructor.
    /// </summary>
    public static TestResult Pass(string testId, TimeSpan duration, string message) =>
        new(testId, true, duration, message);

    /// <summary>
    /// Used both for transport failures and for caught exceptions, so the message text is the only
    /// way to tell them apart.
    /// </summary>
    public static TestResult Fail(string testId, TimeSpan duration, string message) =>
        new(testId, false, duration, message);
}
