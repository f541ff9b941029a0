using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Models;
using DalnoDex.Desktop.Services;
using DibdProtocol.Protocol;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// 진단 창: 보드의 진단(diag) 응답을 읽어 <see cref="BoardDiagnosticsResult"/>의 줄들로 보여준다.
/// 읽은 빌드 색 형식 상한(NK cf)과 그때의 통신 대상은 설정 탭의 16비트 색상모드 경고가 쓴다.
/// DB720 보드를 TCP로 잇고 있으면 /status의 스캔 프레임 수와 주사율도 함께 읽는다.
/// </summary>
public partial class DiagnosticsViewModel : ObservableObject
{
    /// <summary>진단 질의 — 문서의 `?`(diag). 패킷의 명령은 두 글자이므로 `?D`로 보낸다(호출부가 둘째 글자를 정하지 않아 고른 값).</summary>
    internal const string DiagMsgType = "?D";

    private readonly MessageService _messageService;
    private readonly SettingService _settingService;
    private readonly ConnectionService _connectionService;
    private readonly Db720StatusService _db720Status;
    private readonly LogService _logService;

    public DiagnosticsViewModel(MessageService messageService, SettingService settingService,
        ConnectionService connectionService, Db720StatusService db720Status, LogService logService)
    {
        _messageService = messageService;
        _settingService = settingService;
        _connectionService = connectionService;
        _db720Status = db720Status;
        _logService = logService;
    }

    [ObservableProperty]
    private BoardDiagnosticsResult _result = BoardDiagnosticsResult.Empty;

    /// <summary>OTA 적용 상태 줄(응답에 ota_off/ota_res가 없으면 빈 문자열).</summary>
    [ObservableProperty]
    private string _otaApplyText = "";

    /// <summary>DB720 /status: 스캔 프레임 수·주사율(해당 없으면 빈 문자열).</summary>
    [ObservableProperty]
    private string _scanStatusText = "";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool _isBusy;

    /// <summary>마지막 진단에서 읽은 보드 빌드 색 형식 상한(NK cf). 읽지 못했으면 null.</summary>
    public TextImageColorFormat? BoardColorFormat { get; private set; }

    /// <summary><see cref="BoardColorFormat"/>을 읽을 때의 통신 대상 시그니처(다른 보드의 값으로 경고하지 않도록).</summary>
    public string? BoardColorFormatTarget { get; private set; }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        StatusText = "진단 정보 읽는 중…";
        try
        {
            var reply = await _messageService.SendAsciiCategoryAsync(DiagMsgType, "", category: "진단");
            // A failed send is passed as null and takes the same path as a non-diagnostic reply.
            var parsed = ParseDiagReply(reply.IsSuccess ? reply.Value : null);
            // On failure, Result, OtaApplyText and ScanStatusText keep their previous values.
            if (parsed is null)
            {
                _logService.Warn("진단 정보 읽기 실패 — 응답이 없거나 보드가 진단 질의를 지원하지 않습니다");
                StatusText = "진단 정보를 읽지 못했습니다 — 연결 상태와 펌웨어 버전을 확인하세요.";
                return;
            }

            var (result, ota) = parsed.Value;
            Result = result;
            OtaApplyText = ota ?? "";
            BoardColorFormat = result.BoardColorFormat;
            // The settings signature is captured with the color format, so consumers can ignore
            // the value once the communication target changes.
            BoardColorFormatTarget = SettingsViewModel.BuildCommTargetSignature(_settingService.Current);
            // These properties have plain setters, so change notification is raised by hand.
            OnPropertyChanged(nameof(BoardColorFormat));
            OnPropertyChanged(nameof(BoardColorFormatTarget));
            _logService.Info($"진단 정보: {result.FirmwareLine} | {result.BoardLine}");
            StatusText = $"진단 정보 읽기 완료 ({DateTime.Now:HH:mm:ss})";

            // The /status read runs only after a successful diagnostic reply.
            ScanStatusText = await ReadDb720ScanAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanRefresh() => !IsBusy;

    /// <summary>DB720을 TCP로 잇고 있을 때만 /status를 읽는다.</summary>
    private async Task<string> ReadDb720ScanAsync()
    {
        var cfg = _settingService.Current;
        // An empty string, which hides the line, is returned unless the connection is TCP and the
        // detected model number is 720.
        if (cfg.ConnectType != TransportType.Tcp || _connectionService.DetectedBoardModel?.Number != 720)
            return "";
        var scan = await _db720Status.ReadScanAsync(cfg.TcpIp);
        return FormatScanStatus(scan);
    }

    /// <summary>진단 응답 → 표시 줄들과 OTA 적용 상태. 진단 응답(JSON 본문)이 아니면 null.</summary>
    internal static (BoardDiagnosticsResult Result, string? OtaApply)? ParseDiagReply(AsciiCategoryResult? reply)
    {
        // The reply must carry a JSON body and the exact "?D" type, so a reply to another command
        // is never taken as diagnostics.
        if (reply is null || !reply.IsJson || reply.Json is not { } json
            || !string.Equals(reply.Parsed.MsgType, DiagMsgType, StringComparison.Ordinal))
            return null;
        var f = json.Fields;
        var result = new BoardDiagnosticsResult(
            BoardDiagnosticsResult.ParseFirmwareLine(f),
            BoardDiagnosticsResult.ParseNetworkLine(f),
            BoardDiagnosticsResult.ParseMemoryLine(f),
            BoardDiagnosticsResult.ParseBoardLine(f),
            json.RawJson)
        {
            BoardColorFormat = BoardDiagnosticsResult.ParseBoardColorFormat(f),
        };
        return (result, BoardDiagnosticsResult.FormatOtaApply(f));
    }

    /// <summary>/status 값 → "스캔 {n}프레임 · {fps}Hz"(fps는 ×100으로 오므로 소수 둘째 자리까지). 못 읽었으면 안내.</summary>
    internal static string FormatScanStatus((long? ScanFrameCnt, int? RefreshFpsX100)? scan)
    {
        // A null result, or one with neither value, shows a notice. A partial result shows
        // whatever was read.
        if (scan is not { } s || (s.ScanFrameCnt is null && s.RefreshFpsX100 is null))
            return "DB720 상태(/status)를 읽지 못했습니다";
        var parts = new List<string>(2);
        if (s.ScanFrameCnt is { } n) parts.Add($"스캔 {n}프레임");
        // Dividing by 100.0 keeps the fraction, e.g. 5994 gives "59.94Hz".
        if (s.RefreshFpsX100 is { } fps) parts.Add($"{fps / 100.0:0.00}Hz");
        return string.Join(" · ", parts);
    }
}
