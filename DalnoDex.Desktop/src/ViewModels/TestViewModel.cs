/*
 * Drives a hardware test screen that holds a fixed list of seventeen test rows and runs a whole
 * suite through HardwareTestService. The suite runs over serial for DB502-A and over UDP for every
 * other board. Results are copied onto the rows by position. RunAllTestsAsync resets every row,
 * then creates a CancellationTokenSource that CancelTests can trigger while a run is in progress.
 * Progress is reported back through Progress<int>. IsRunning blocks overlapping runs, and it is
 * cleared in finally together with the token source.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Services;
using System.Collections.ObjectModel;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// Per-row outcome: a run resets rows to Pending, and ApplyResults then sets Passed, Failed or
/// Skipped.
/// </summary>
public enum TestStatus
{
    Pending,
    Running,
    Passed,
    Failed,
    Skipped
}

public partial class TestResultItem : ObservableObject
{
    [ObservableProperty]
    private string _testId = "";

    [ObservableProperty]
    private string _testName = "";

    [ObservableProperty]
    private TestStatus _status;

    [ObservableProperty]
    private TimeSpan _duration;

    [ObservableProperty]
    private string _message = "";

    /// <summary>
    /// Stays null unless a result supplies a score, and is cleared back to null at the start of
    /// each run.
    /// </summary>
    [ObservableProperty]
    private double? _ssimScore;

    [ObservableProperty]
    private string? _capturePath;
}

public partial class TestViewModel : ObservableObject
{
    private readonly DalnoDex.Desktop.Services.HardwareTestService _testService;
    private readonly DalnoDex.Desktop.Services.LogService _logService;
    /// <summary>
    /// Non-null only during a run, so CancelTests outside a run changes only the status text.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<TestResultItem> TestResults { get; } = [];

    [ObservableProperty]
    private int _progress;    // ProgressBar Value is implicit int

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private string _statusMessage = "대기 중";

    /// <summary>
    /// These names must match the DB502-A check in RunAllTestsAsync and the keys in GetBoardIp.
    /// </summary>
    public string[] AvailableBoards { get; } =
    [
        "DB502-A",
        "DB502-B", "DB400", "DB500", "DB600"
    ];

    // DB502-A is tested over serial, all other boards over UDP.
    [ObservableProperty]
    private string _selectedBoard = "DB502-A";

    public TestViewModel(DalnoDex.Desktop.Services.HardwareTestService testService, DalnoDex.Desktop.Services.LogService logService)
    {
        _testService = testService;
        _logService = logService;
        InitializeTestItems();
    }

    private void InitializeTestItems()
    {
        // The order here defines the row index that ApplyResults pairs with each returned result,
        // so the suites must return results in this same order.
        var tests = new (string id, string name)[]
        {
            ("T01", "Echo 테스트 (0x6A)"),
            ("T02", "디스플레이 메시지 (0x94)"),
            ("T03", "밝기 설정 (0x44)"),
            ("T04", "시간 읽기 ASCII (cmd 31)"),
            ("T05", "화면 채우기 (0x42)"),
            ("T06", "LED 전원 제어 (0x41)"),
            ("T07", "버전 읽기 V3 (0x67)"),
            ("T08", "버전 읽기 V5 (0x6B)"),
            ("T09", "CDS 센서 읽기 (0x69)"),
            ("T10", "보드 정보 읽기 (0x6F)"),
            ("T11", "시간 동기화 (0x47)"),
            ("T12", "화면 크기 설정 (0x40)"),
            ("T13", "D-Day 날짜 설정 (0x43)"),
            ("T14", "리셋 모드 (0x45)"),
            ("T15", "자동 전원 스케줄 (0x46)"),
            ("T16", "전체 페이지 삭제 (0x4B)"),
            ("T17", "시간 읽기 HEX (0x66)")
        };

        foreach (var (id, name) in tests)
        {
            TestResults.Add(new TestResultItem
            {
                TestId = id,
                TestName = name
            });
        }
    }

    [RelayCommand]
    private async Task RunAllTestsAsync()
    {
        if (IsRunning) return;

        IsRunning = true;
        Progress = 0;
        StatusMessage = "테스트 실행 중...";
        _cts = new CancellationTokenSource();

        // Reset all test states
        foreach (var item in TestResults)
        {
            item.Status = TestStatus.Pending;
            item.Message = "";
            item.Duration = TimeSpan.Zero;
            item.SsimScore = null;
            item.CapturePath = null;
        }

        try
        {
            // Detection: DB502-A uses serial, all others use UDP
            var isSerial = SelectedBoard == "DB502-A";
            List<TestResult> results;

            if (isSerial)
            {
                // Progress<int> posts to the context captured at construction, so Progress updates
                // reach the UI-bound property on that context.
                var progress = new Progress<int>(p => Progress = p);
                results = await _testService.RunFullTestSuite(_cts.Token, progress);
            }
            else
            {
                var boardIp = GetBoardIp(SelectedBoard);
                var progress = new Progress<int>(p => Progress = p);
                results = await _testService.RunUdpTestSuite(boardIp, _cts.Token, progress);
            }

            ApplyResults(results);

            // For example, 15 passing results out of 17 gives the status "완료: 15/17 통과".
            var passedCount = results.Count(r => r.Passed);
            StatusMessage = $"완료: {passedCount}/{results.Count} 통과";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "테스트 취소됨";
        }
        catch (Exception ex)
        {
            StatusMessage = $"오류: {ex.Message}";
            _logService.Error($"테스트 스위트 실행 오류: {ex.Message}");
        }
        finally
        {
            IsRunning = false;
            // Disposing and clearing here lets a later run create a fresh source and makes
            // CancelTests a no-op afterwards.
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private async Task RunSelectedTestAsync()
    {
        // Runs the same suite as RunAllTests
        await RunAllTestsAsync();
    }

    [RelayCommand]
    private void CancelTests()
    {
        // Cancel only signals the token; the suite must observe it, and RunAllTestsAsync then
        // replaces this message when the run ends.
        _cts?.Cancel();
        StatusMessage = "취소 요청 중...";
    }

    private void ApplyResults(List<TestResult> results)
    {
        // Results beyond the listed test items are ignored.
        for (int i = 0; i < results.Count && i < TestResults.Count; i++)
        {
            var result = results[i];
            var item = TestResults[i];
            item.Status = result.Passed ? TestStatus.Passed : TestStatus.Failed;
            item.Duration = result.Duration;
            item.Message = result.Message;
            item.SsimScore = result.SsimScore;
            item.CapturePath = result.CapturePath;
        }

        // Mark remaining as skipped
        for (int i = results.Count; i < TestResults.Count; i++)
        {
            TestResults[i].Status = TestStatus.Skipped;
            TestResults[i].Message = "미실행";
        }
    }

    /// <summary>
    /// Any unlisted name falls back to the DB500 address; DB502-A never reaches here because it
    /// takes the serial path.
    /// </summary>
    private static string GetBoardIp(string board) => board switch
    {
        "DB400" => "192.168.1.240",
        "DB500" => "192.168.1.241",
        "DB502-B" => "192.168.1.242",
        "DB600" => "192.168.1.243",
        _ => "192.168.1.241"
    };
}
