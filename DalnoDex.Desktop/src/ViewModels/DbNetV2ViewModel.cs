/*
 * Holds the UI state for configuring a DibdNetV2 device over the network: a target IP, a field
 * selector with read and write, a WiFi SSID and group ID save, and device discovery, all carried
 * out through DbNetV2Service. Target IP, SSID and group ID are loaded from SettingService at
 * construction and written back on each later change. Text input is turned into field bytes by the
 * static converters before any write, and device replies are turned back into text by
 * FormatReadValue. Every command depends on IsV2Mode and IsBusy. The change hooks re-evaluate
 * command availability, and each command holds IsBusy for its whole run, which disables the other
 * commands meanwhile.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Services;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// DibdNetV2 장치 설정 ViewModel.
/// </summary>
public partial class DbNetV2ViewModel : ObservableObject
{
    private readonly DbNetV2Service    _service;
    private readonly IDialogService    _dialogService;
    private readonly LogService        _logService;
    private readonly SettingService    _settingService;
    /// <summary>
    /// True only while LoadSettings runs, so the change hooks apply loaded values without writing
    /// them straight back to settings.
    /// </summary>
    private bool                       _isLoadingSettings;

    // ASCII 범위를 벗어난 문자는 바꾸지 않고 예외로 알린다(SSID·고정폭 필드).
    private static readonly System.Text.Encoding StrictAscii = System.Text.Encoding.GetEncoding(
        "us-ascii",
        new System.Text.EncoderExceptionFallback(),
        new System.Text.DecoderExceptionFallback());

    // ── 타겟 설정 ───────────────────────────────────────────────
    [ObservableProperty]
    private string _targetIp = "192.168.0.211"; // 기본값: 대상 장치 IP

    /// <summary>Target IP 형식 유효 여부</summary>
    [ObservableProperty]
    private bool _isTargetIpValid;

    /// <summary>오류 표시 여부 (IsTargetIpValid = false 일 때 true)</summary>
    public bool IsTargetIpError => !IsTargetIpValid;

    // ── FID 선택 콤보 목록 ──────────────────
    public ObservableCollection<FidDisplayItem> AllFids { get; }
        = new ObservableCollection<FidDisplayItem>();

    /// <summary>
    /// Holds the FIDs that CanExecuteWrite accepts. A FID picked from AllFids that is not listed
    /// here keeps the write command disabled.
    /// </summary>
    public ObservableCollection<FidDisplayItem> WritableFids { get; }
        = new ObservableCollection<FidDisplayItem>();

    private FidDisplayItem? _selectedFidItem;
    /// <summary>
    /// Forwards only non-null selections to SelectedFid. Setting null leaves the last FID in place,
    /// and changing SelectedFid directly does not update this item.
    /// </summary>
    public FidDisplayItem? SelectedFidItem
    {
        get => _selectedFidItem;
        set
        {
            if (SetProperty(ref _selectedFidItem, value) && value != null)
                SelectedFid = value.Fid;
        }
    }

    // ── FID 선택 ─────────────────────────────────────────────────
    [ObservableProperty]
    private DibdNetV2FieldId _selectedFid = DibdNetV2FieldId.Fid_IP;

    // ── WRITE 값 입력 ─────────────────────────────────────────────
    [ObservableProperty]
    private string _fieldValue = "";

    // ── 상태 / 오류 표시 ─────────────────────────────────────────
    [ObservableProperty]
    private string _targetIpErrorMessage = "";

    [ObservableProperty]
    private string _firmwareInfo = "—";

    [ObservableProperty]
    private string _boardInfo = "—";

    // ── v2 WiFi 설정 ──────────────────────────────────────────────
    [ObservableProperty]
    private string _wifiSsid = "";

    [ObservableProperty]
    private string _wifiGroupId = "";

    [ObservableProperty]
    private bool _isBusy;          // UI 잠금용

    // ── v2 Mode 토글 ─────────────────────────────────────────
    /// <summary>V2 모드일 때만 명령 실행 허용</summary>
    [ObservableProperty]
    private bool _isV2Mode;

    // ── 생성자 ────────────────────────────────────────────────
    public DbNetV2ViewModel(
        DbNetV2Service service,
        IDialogService dialogService,
        LogService logService,
        SettingService settingService)
    {
        _service       = service;
        _dialogService = dialogService;
        _logService    = logService;
        _settingService = settingService;

        // Both lists must be filled before _selectedFidItem is looked up in AllFids.
        PopulateAllFids();
        PopulateWritableFids();
        // Assigns the backing field directly, bypassing the setter. SelectedFid already defaults
        // to Fid_IP, so nothing needs forwarding.
        _selectedFidItem = AllFids.FirstOrDefault(f => f.Fid == DibdNetV2FieldId.Fid_IP);
        LoadSettings();
        // Needed even after LoadSettings. If the stored IP equals the default, OnTargetIpChanged
        // never fires, and IsTargetIpValid would stay at its initial false.
        ValidateTargetIp(TargetIp);
    }

    // ── 설정 로드 / 저장 ──────────────────────────────────────
    private void LoadSettings()
    {
        // The flag is reset in finally, so a failure while reading settings cannot leave later
        // edits unsaved.
        _isLoadingSettings = true;
        try
        {
            var s = _settingService.Current;
            TargetIp    = s.DbNetV2TargetIp;
            WifiSsid    = s.DbNetV2WifiSsid;
            WifiGroupId = s.DbNetV2WifiGroupId;
        }
        finally
        {
            _isLoadingSettings = false;
        }
    }

    partial void OnTargetIpChanged(string value)
    {
        ValidateTargetIp(value);
        // Validation runs before the loading check, so loaded values are validated too. Only
        // persistence is skipped while loading.
        if (_isLoadingSettings) return;
        _settingService.SetProperty("dbNetV2TargetIp", value);
    }

    partial void OnWifiSsidChanged(string value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("dbNetV2WifiSsid", value);
    }

    partial void OnWifiGroupIdChanged(string value)
    {
        if (_isLoadingSettings) return;
        _settingService.SetProperty("dbNetV2WifiGroupId", value);
    }

    // ── 목록 채우기 ------------------------------------------------
    private void PopulateAllFids()
    {
        foreach (var fid in Enum.GetValues<DibdNetV2FieldId>())
            AllFids.Add(new FidDisplayItem(fid));
    }

    private void PopulateWritableFids()
    {
        // A FID is writable if it is not read-only and the converter can produce bytes for the
        // sample text "0". FIDs that fall to the converter's null default case are therefore left
        // out.
        var readonlySet = DibdNetV2FieldDestructive.ReadOnly;
        foreach (var fid in Enum.GetValues<DibdNetV2FieldId>())
        {
            if (readonlySet.Contains(fid) || ConvertValueToBytes(fid, "0") is null) continue;   // 쓰기 명령이 값을 바꿀 수 있는 FID만
            WritableFids.Add(new FidDisplayItem(fid));
        }
        SelectedFid = DibdNetV2FieldId.Fid_IP;
    }

    // ── Target IP 유효성 ──────────────────────────────────────
    private void ValidateTargetIp(string ip)
    {
        // ParseUnicastIp is used only for its exception. Any ArgumentException it throws marks the
        // IP invalid and sets the message shown by the commands.
        try
        {
            DbNetV2Service.ParseUnicastIp(ip);
            IsTargetIpValid = true;
            TargetIpErrorMessage = "";
        }
        catch (ArgumentException)
        {
            IsTargetIpValid = false;
            TargetIpErrorMessage = "유효한 유니캐스트 IP를 입력하세요";
        }
    }

    // 상태 알림 및 통보
    partial void OnIsTargetIpValidChanged(bool value)
    {
        // IsTargetIpError is computed from this flag, so its change must be raised here by hand.
        WriteFieldCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsTargetIpError));
    }

    partial void OnSelectedFidChanged(DibdNetV2FieldId value)
    {
        WriteFieldCommand.NotifyCanExecuteChanged();
    }

    partial void OnFieldValueChanged(string value)
    {
        WriteFieldCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// All four commands read IsV2Mode in their CanExecute checks, so each must be re-queried.
    /// </summary>
    partial void OnIsV2ModeChanged(bool value)
    {
        ReadFieldCommand.NotifyCanExecuteChanged();
        WriteFieldCommand.NotifyCanExecuteChanged();
        SaveWifiCommand.NotifyCanExecuteChanged();
        DiscoverCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        ReadFieldCommand.NotifyCanExecuteChanged();
        WriteFieldCommand.NotifyCanExecuteChanged();
        SaveWifiCommand.NotifyCanExecuteChanged();
        DiscoverCommand.NotifyCanExecuteChanged();
    }

    // ── READ ────
    [RelayCommand(CanExecute = nameof(CanExecuteV2))]
    private async Task ReadFieldAsync()
    {
        // CanExecuteV2 does not check the IP, so READ checks it here and shows the stored error
        // message as a toast.
        if (!IsTargetIpValid)
        {
            _dialogService.ShowToast(TargetIpErrorMessage, ToastType.Warning);
            return;
        }
        IsBusy = true;
        try
        {
            var (ok, value) = await _service.ReadFieldAsync(TargetIp, SelectedFid);
            // An empty reply counts as failure in the same way as ok == false.
            if (ok && value.Length > 0)
            {
                FieldValue = FormatReadValue(SelectedFid, value);
                // UserPw values are masked as **** in the log. All other fields are logged as
                // formatted.
                _logService.Info($"[V2] READ FID={SelectedFid}: {(SelectedFid == DibdNetV2FieldId.UserPw ? "****" : FieldValue)}");

                // A read of these two FIDs also refreshes the info labels. BoardInfo shows only
                // the first byte in hex, so a first byte of 10 becomes "0x0A".
                if (SelectedFid == DibdNetV2FieldId.Fid_FirmwareVersion)
                    FirmwareInfo = FieldValue;
                else if (SelectedFid == DibdNetV2FieldId.Fid_BoardID && value.Length >= 1)
                    BoardInfo = $"0x{value[0]:X2}";
            }
            else
            {
                _dialogService.ShowToast($"READ 응답 없음 (FID={SelectedFid})", ToastType.Warning);
            }
        }
        catch (Exception ex)
        {
            _logService.Error($"[V2] READ 오류: {ex.Message}");
            _dialogService.ShowToast($"READ 오류: {ex.Message}", ToastType.Error);
        }
        finally { IsBusy = false; }
    }

    // ── WRITE ────
    [RelayCommand(CanExecute = nameof(CanExecuteWrite))]
    private async Task WriteFieldAsync()
    {
        if (!IsTargetIpValid)
        {
            _dialogService.ShowToast(TargetIpErrorMessage, ToastType.Warning);
            return;
        }

        // Conversion happens before the confirmation dialog, so badly formatted input is rejected
        // without prompting the user.
        byte[]? valueBytes = ConvertValueToBytes(SelectedFid, FieldValue);
        if (valueBytes is null)
        {
            _dialogService.ShowToast(
                $"값 변환 실패. FID={SelectedFid}에 맞는 형식으로 입력하세요.",
                ToastType.Warning);
            return;
        }

        // The write is abandoned if the user cancels. IsBusy is not set until the user confirms.
        if (!await _dialogService.ShowConfirmAsync(
            "장치 설정 변경 확인",
            $"대상 IP: {TargetIp}\n항목: {SelectedFid}\n값: {FieldValue}\n\n장치 NVS에 영구 기록됩니다. 계속하시겠습니까?",
            confirmText: "쓰기", cancelText: "취소",
            isDestructive: true))
            return;

        IsBusy = true;
        try
        {
            var ok = await _service.WriteFieldAsync(TargetIp, SelectedFid, valueBytes);
            if (ok)
            {
                _logService.Info($"[V2] WRITE OK: FID={SelectedFid} → {(SelectedFid == DibdNetV2FieldId.UserPw ? "****" : FieldValue)} → {TargetIp}");
                _dialogService.ShowToast(
                    $"WRITE 완료 (FID={SelectedFid}). 적용하려면 장치를 재시작하세요.",
                    ToastType.Success);
            }
            else
            {
                _dialogService.ShowToast($"WRITE 실패 (FID={SelectedFid})", ToastType.Error);
            }
        }
        catch (Exception ex)
        {
            _logService.Error($"[V2] WRITE 오류: {ex.Message}");
            _dialogService.ShowToast($"WRITE 오류: {ex.Message}", ToastType.Error);
        }
        finally { IsBusy = false; }
    }

    // ── INFO_WRITE ────
    [RelayCommand(CanExecute = nameof(CanExecuteV2))]
    private async Task SaveWifiAsync()
    {
        if (!IsTargetIpValid)
        {
            _dialogService.ShowToast(TargetIpErrorMessage, ToastType.Warning);
            return;
        }
        // SSID checks run in order: not blank, then ASCII only, then at most 20 bytes.
        if (string.IsNullOrWhiteSpace(WifiSsid))
        {
            _dialogService.ShowToast("WiFi SSID를 입력하세요.", ToastType.Warning);
            return;
        }

        byte[] ssidBytes;
        try
        {
            ssidBytes = StrictAscii.GetBytes(WifiSsid);
            // The length is checked on the encoded bytes. Because StrictAscii accepts only ASCII,
            // this equals the character count. The bytes are passed to InfoWriteAsync without
            // padding, so they are 1 to 20 bytes long.
            if (ssidBytes.Length > 20)
            {
                _dialogService.ShowToast("SSID는 최대 20자(ASCII)입니다.", ToastType.Warning);
                return;
            }
        }
        catch (System.Text.EncoderFallbackException)
        {
            _dialogService.ShowToast(
                "SSID에 ASCII 범위를 벗어난 문자(한글 등)가 있습니다. ASCII 문자만 입력하세요.",
                ToastType.Warning);
            return;
        }
        catch
        {
            _dialogService.ShowToast("SSID 변환 오류가 발생했습니다.", ToastType.Warning);
            return;
        }

        byte[] groupIdBytes;
        try
        {
            // A blank group ID is sent as 0. Negative, non-numeric or overflowing text makes
            // uint.Parse throw, which the catch below turns into a warning.
            uint gid = string.IsNullOrWhiteSpace(WifiGroupId) ? 0u : uint.Parse(WifiGroupId);
            // Always 4 bytes in host byte order. On a little-endian host, 258 becomes 02 01 00 00.
            groupIdBytes = BitConverter.GetBytes(gid);
        }
        catch
        {
            _dialogService.ShowToast("그룹 ID는 숫자(uint32)로 입력하세요.", ToastType.Warning);
            return;
        }

        if (!await _dialogService.ShowConfirmAsync(
            "WiFi 설정 저장 확인",
            $"대상 IP: {TargetIp}\nSSID: {WifiSsid}\n그룹 ID: {WifiGroupId}\n\nNVS에 영구 기록됩니다. 계속하시겠습니까?",
            confirmText: "저장", cancelText: "취소",
            isDestructive: true))
            return;

        IsBusy = true;
        try
        {
            var ok = await _service.InfoWriteAsync(TargetIp, ssidBytes, groupIdBytes);
            if (ok)
            {
                _logService.Info($"[V2] INFO_WRITE OK: SSID={WifiSsid} GroupID={WifiGroupId} → {TargetIp}");
                _dialogService.ShowToast("WiFi 설정 저장 완료. 적용하려면 장치를 재시작하세요.", ToastType.Success);
            }
            else
            {
                _dialogService.ShowToast("WiFi 설정 저장 실패", ToastType.Error);
            }
        }
        catch (Exception ex)
        {
            _logService.Error($"[V2] INFO_WRITE 오류: {ex.Message}");
            _dialogService.ShowToast($"WiFi 설정 오류: {ex.Message}", ToastType.Error);
        }
        finally { IsBusy = false; }
    }

    // ── DISCOVER ──────────────────────────────────
    [RelayCommand(CanExecute = nameof(CanExecuteV2))]
    private async Task DiscoverAsync()
    {
        // Discovery does not use TargetIp, so it runs even when the IP is invalid.
        IsBusy         = true;
        FirmwareInfo   = "검색 중...";
        BoardInfo      = "검색 중...";

        try
        {
            var devices = await _service.DiscoverAsync("0.0.0.0");

            if (devices.Count == 0)
            {
                FirmwareInfo = "—";
                BoardInfo    = "—";
                _dialogService.ShowToast("V2 장치를 찾지 못했습니다.", ToastType.Warning);
                return;
            }

            // Only the first reply is used, even when several devices answer. BoardInfo receives
            // the device name here, not the hex board ID that READ shows.
            var first = devices[0];
            FirmwareInfo = first.FwVersion;
            BoardInfo    = first.Name;
            // Setting TargetIp goes through OnTargetIpChanged, so the discovered IP is validated
            // and saved to settings.
            TargetIp     = first.Ip;
            _logService.Info($"[V2] DISCOVER: {devices.Count}개 발견, 첫 장치={first.Ip} FW={first.FwVersion}");
            _dialogService.ShowToast($"V2 장치 {devices.Count}개 발견 ({first.Ip})", ToastType.Success);
        }
        catch (Exception ex)
        {
            FirmwareInfo = "—";
            BoardInfo    = "—";
            _logService.Error($"[V2] DISCOVER 오류: {ex.Message}");
            _dialogService.ShowToast($"DISCOVER 오류: {ex.Message}", ToastType.Error);
        }
        finally { IsBusy = false; }
    }

    // ── CanExecute ────
    private bool CanExecuteV2()    => IsV2Mode && !IsBusy;
    /// <summary>
    /// Unlike CanExecuteV2, this also requires a valid IP, a non-blank value and a writable FID.
    /// The FID, value and IP change hooks refresh this command so those checks stay current.
    /// </summary>
    private bool CanExecuteWrite() => IsV2Mode && !IsBusy
        && IsTargetIpValid              // 유효한 IP만 허용
        && !String.IsNullOrWhiteSpace(FieldValue)
        && WritableFids.Any(f => f.Fid == SelectedFid);

    // ── FID 값 변환 및 포맷 ──
    public static byte[]? ConvertValueToBytes(DibdNetV2FieldId fid, string valueStr)
    {
        // Blank input, unknown FIDs and any conversion exception all return null. Callers treat
        // null as "not writable" or "bad format".
        if (string.IsNullOrWhiteSpace(valueStr)) return null;

        try
        {
            // Byte-sized FIDs take decimal text, or hex text starting with 0x. So "200" becomes
            // C8, "0x1F" becomes 1F, and "300" overflows and returns null. Fid_Timeout is a 4-byte
            // uint in host order. The text fields are zero-padded to a fixed width: 20 bytes, or
            // 29 for Fid_DevName.
            return fid switch
            {
                DibdNetV2FieldId.Fid_IP or
                DibdNetV2FieldId.Fid_Netmask or
                DibdNetV2FieldId.Fid_Gateway or
                DibdNetV2FieldId.Fid_GatewayV2 =>
                    ConvertIpToLe4(valueStr),

                DibdNetV2FieldId.Fid_Port or
                DibdNetV2FieldId.Fid_PortV2 or
                DibdNetV2FieldId.Fid_SubPort or
                DibdNetV2FieldId.Fid_LocalPort =>
                    ConvertUInt16ToLe(valueStr),

                DibdNetV2FieldId.Fid_DhcpMode or
                DibdNetV2FieldId.Fid_OperationMode or
                DibdNetV2FieldId.Fid_PulseLevel or
                DibdNetV2FieldId.Fid_RelayMs or
                DibdNetV2FieldId.Fid_PulseWidthMs or
                DibdNetV2FieldId.Fid_TimeoutSec or
                DibdNetV2FieldId.Fid_LongRepeatSec or
                DibdNetV2FieldId.Fid_ShortRepeatMs or
                DibdNetV2FieldId.Fid_ShortRepeatCount =>
                    new[] { Convert.ToByte(valueStr,
                        valueStr.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 16 : 10) },

                DibdNetV2FieldId.Fid_Timeout =>
                    BitConverter.GetBytes(uint.Parse(valueStr)),

                DibdNetV2FieldId.Fid_SSID =>
                    ConvertStringToFixedAscii(valueStr, 20),
                DibdNetV2FieldId.Fid_DevName =>
                    ConvertStringToFixedAscii(valueStr, 29),
                DibdNetV2FieldId.UserId =>
                    ConvertStringToFixedAscii(valueStr, 20),
                DibdNetV2FieldId.UserPw =>
                    ConvertStringToFixedAscii(valueStr, 20),

                _ => null
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Accepts anything IPAddress.TryParse accepts and throws ArgumentException otherwise. Inside
    /// ConvertValueToBytes that exception becomes null.
    /// </summary>
    public static byte[] ConvertIpToLe4(string ipStr)
    {
        if (!System.Net.IPAddress.TryParse(ipStr, out var addr))
            throw new ArgumentException($"유효한 IP가 아닙니다: {ipStr}");
        return addr.GetAddressBytes();
    }

    /// <summary>
    /// Parses a value from 0 to 65535 and returns 2 bytes in host byte order. On a little-endian
    /// host, 8080 becomes 90 1F. Out-of-range or non-numeric text throws.
    /// </summary>
    public static byte[] ConvertUInt16ToLe(string numStr)
        => BitConverter.GetBytes(ushort.Parse(numStr));

    /// <summary>
    /// Non-ASCII text throws EncoderFallbackException, and text longer than fixedSize throws
    /// ArgumentException. Text of exactly fixedSize bytes fills the buffer with no zero terminator.
    /// </summary>
    public static byte[] ConvertStringToFixedAscii(string str, int fixedSize)
    {
        var src = StrictAscii.GetBytes(str);
        if (src.Length > fixedSize)
            throw new ArgumentException($"문자열이 {fixedSize}B를 초과합니다.");
        // The new array starts zeroed, so shorter text is padded. "ab" with a size of 20 becomes
        // 61 62 followed by 18 zero bytes.
        var buf = new byte[fixedSize];
        src.CopyTo(buf, 0);
        return buf;
    }

    /// <summary>
    /// Formats device bytes as display text. This is the reverse of ConvertValueToBytes for the
    /// FIDs both handle.
    /// </summary>
    public static string FormatReadValue(DibdNetV2FieldId fid, byte[] value)
    {
        // A null or empty reply yields an empty string rather than an exception.
        if (value is null || value.Length == 0) return "";
        try
        {
            // IP FIDs show their first four bytes as dotted decimal. Port FIDs show a 2-byte
            // host-order value, or the single byte if only one came back. Text FIDs are
            // ASCII-decoded with trailing zero bytes trimmed, so "ab\0\0" becomes "ab".
            // Fid_FirmwareVersion shows {1,2,3} as "1.2.3". Any other FID, and any exception,
            // yields spaced hex such as "01 AB".
            return fid switch
            {
                DibdNetV2FieldId.Fid_IP or
                DibdNetV2FieldId.Fid_Netmask or
                DibdNetV2FieldId.Fid_Gateway or
                DibdNetV2FieldId.Fid_GatewayV2 =>
                    value.Length >= 4 ? $"{value[0]}.{value[1]}.{value[2]}.{value[3]}" : BitConverter.ToString(value),

                DibdNetV2FieldId.Fid_Port or
                DibdNetV2FieldId.Fid_PortV2 or
                DibdNetV2FieldId.Fid_SubPort or
                DibdNetV2FieldId.Fid_LocalPort =>
                    value.Length >= 2 ? BitConverter.ToUInt16(value, 0).ToString() : value[0].ToString(),

                DibdNetV2FieldId.Fid_Timeout =>
                    value.Length >= 4 ? BitConverter.ToUInt32(value, 0).ToString() : BitConverter.ToString(value),

                DibdNetV2FieldId.Fid_SSID or
                DibdNetV2FieldId.Fid_DevName or
                DibdNetV2FieldId.UserId or
                DibdNetV2FieldId.UserPw =>
                    System.Text.Encoding.ASCII.GetString(value).TrimEnd('\0'),

                DibdNetV2FieldId.Fid_FirmwareVersion =>
                    value.Length >= 3 ? $"{value[0]}.{value[1]}.{value[2]}" : BitConverter.ToString(value),

                _ => BitConverter.ToString(value).Replace("-", " ")
            };
        }
        catch { return BitConverter.ToString(value).Replace("-", " "); }
    }
}
