/*
 * Drives firmware upload, the one-shot unlock that lets an upload switch board variant, and the
 * API key set and delete commands, all started from the settings screen. StartFirmwareUploadAsync
 * checks the selected file and, unless the board kind is 240, reads the connected board's info. It
 * uses DecideFirmwareModelCheck and IsGenerationMismatch to decide whether to stop, ask, or go on,
 * then uploads, waits for reboot and reads the version back. The unlock state is the string held
 * in _r2UnlockArmedTarget. SendR2UnlockAsync sets it, and it is cleared when the target changes, a
 * resend fails, or an upload starts. The API key commands go out only over a serial connection,
 * and each reply is mapped by ClassifyApiKeyOutcome before HandleApiKeyOutcome shows it.
 */
using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoDex.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// RelayCommand generates a StartFirmwareUploadCommand for the view. The checks run in order:
    /// local file, header kind, board model and generation, then a final confirmation.
    /// </summary>
    [RelayCommand]
    private async Task StartFirmwareUploadAsync()
    {
        // The file must exist on disk before any board traffic happens, so a stale path is caught
        // here rather than in the upload.
        if (string.IsNullOrEmpty(FirmwareFilePath) || !File.Exists(FirmwareFilePath))
        {
            DialogService.Instance.ShowToast("펌웨어 파일을 선택하세요.", ToastType.Warning);
            return;
        }

        // A negative _firmwareKind ends the command here with an error toast. Nothing is sent to
        // the board.
        if (_firmwareKind < 0)
        {
            DialogService.Instance.ShowToast("펌웨어 파일 헤더를 인식할 수 없습니다.", ToastType.Error);
            return;
        }

        // _firmwareBoardKind=240은 일반 펌웨어 모델 체크를 건너뜁니다
        if (_firmwareBoardKind != 240)
        {
        // 연결된 보드 모델 vs 펌웨어 파일 모델 검사
        var fiRaw = await _firmwareService.ReadFirmwareInfoAsync(IsAscii);
        // If the board gives no info reply, both the model check and the generation check are
        // skipped and the flow goes straight to the final confirmation.
        if (!string.IsNullOrEmpty(fiRaw))
        {
            var boardModel = FirmwareService.ExtractModel(fiRaw);
            var fileModel = FirmwareService.ExtractModel(FirmwareFileInfo);
            var boardColor = FirmwareService.ExtractColorToken(fiRaw);
            var fileColor = FirmwareService.ExtractColorToken(FirmwareFileInfo);
            // These signatures are only used in logs and dialog text. For example, a model with
            // colour token X becomes "model|X".
            var controllerSig = ModelSignature(boardModel, boardColor);
            var fileSig = ModelSignature(fileModel, fileColor);

            // IsR2UnlockArmedForCurrentTarget can disarm the unlock as a side effect when the
            // connection target no longer matches the one that was unlocked.
            switch (DecideFirmwareModelCheck(boardModel, fileModel, IsR2UnlockArmedForCurrentTarget(),
                                             boardColor, fileColor))
            {
                case FirmwareModelCheckDecision.Block:
                    _logService.Warn($"펌웨어 모델 불일치: 컨트롤러={controllerSig}, 파일={fileSig}");
                    var blockMsg = $"컨트롤러 모델({controllerSig})과 펌웨어 파일 모델({fileSig})이 다릅니다.\n전송을 취소합니다.";
                    // A variant-only mismatch can only reach Block when no unlock is armed, so the
                    // message adds a hint to unlock first.
                    if (IsVariantOnlyMismatch(boardModel, fileModel))
                        blockMsg += "\n\n변형 전환 OTA는 R2 unlock이 먼저 필요합니다.";
                    await DialogService.Instance.ShowAlertAsync(
                        "모델 불일치",
                        blockMsg,
                        AlertType.Error);
                    return;

                // Declining here returns without consuming the unlock. The unlock is only disarmed
                // later, once the upload is actually about to start.
                case FirmwareModelCheckDecision.ConfirmVariantSwitch:
                    if (!await DialogService.Instance.ShowConfirmAsync(
                            "변형 전환 OTA",
                            $"unlock 상태입니다 — 변형 전환 OTA({controllerSig} → {fileSig})로 진행할까요?\n" +
                            "전환 후 색심도 설정이 새 변형 기본값으로 초기화됩니다."))
                        return;
                    _logService.Info($"변형 전환 OTA 진행 확인: {controllerSig} → {fileSig} (R2 unlock 1회성)");
                    break;

                case FirmwareModelCheckDecision.Proceed:
                    // Colour tokens do not change the decision. When the models match but the
                    // colour depth differs, the case is only logged.
                    if (!string.IsNullOrEmpty(boardColor) && !string.IsNullOrEmpty(fileColor)
                        && !boardColor.Equals(fileColor, StringComparison.OrdinalIgnoreCase))
                        _logService.Info($"색심도 크로스 OTA 진행: {controllerSig} → {fileSig}");
                    break;
            }

            // 보드 굽기 세대와 파일 세대가 다르면 경고 후 사용자 확인을 받는다.
            var boardGen = FirmwareService.ExtractBoardGeneration(fiRaw);
            var fileGen = FirmwareService.ExtractFileGeneration(FirmwareFileInfo);
            // This check needs both generations to be known. When the board generation is "e", the
            // dialog suggests a standard file; otherwise it suggests a legacy file.
            if (IsGenerationMismatch(boardGen, fileGen))
            {
                _logService.Warn($"펌웨어 굽기 세대 불일치: 전광판={boardGen}, 파일={fileGen} ({FirmwareFileInfo})");
                if (!await DialogService.Instance.ShowConfirmAsync(
                        "세대가 다른 펌웨어",
                        $"이 전광판은 굽기 세대 '{boardGen}', 선택한 파일은 '{fileGen}' 세대용입니다.\n" +
                        $"전송해도 적용되지 않습니다.\n\n" +
                        (boardGen == "e"
                            ? "새 세대 전광판에는 표준 파일(_legacy 없음)을 고르세요."
                            : "옛 세대 전광판에는 _legacy_v1/v2 파일을 고르세요.") +
                        "\n\n그래도 전송하시겠습니까?",
                        "그래도 전송", "취소", true, true))
                {
                    // Cancelling here aborts the whole command, including the later upload
                    // confirmation.
                    _logService.Info("굽기 세대 불일치 경고에서 취소 — 전송하지 않음");
                    return;
                }
                _logService.Warn($"굽기 세대 불일치 경고를 사용자가 승인하고 진행: 전광판={boardGen}, 파일={fileGen}");
            }
        }
        } // end board kind 240 skip

        // Every path that gets this far, including board kind 240, must pass this last
        // confirmation.
        if (!await DialogService.Instance.ShowConfirmAsync("펌웨어 업로드",
            "펌웨어 업로드를 시작하시겠습니까?\n전송 중 전원을 끄지 마세요."))
            return;

        // 성공/실패와 무관하게 전송을 시작하는 순간 unlock을 소진한다.
        if (IsR2UnlockArmedForCurrentTarget())
            DisarmR2Unlock("업로드 1회 시작으로 소진(성공/실패 무관)");

        // The flags are set only after all confirmations pass. The finally block always clears
        // IsFirmwareUploading.
        IsFirmwareUploading = true;
        FirmwareUploadProgress = 0;

        // The progress dialog supplies one cancellation token. The upload, the reboot delay and
        // the read-back all share it, so cancelling at any stage lands in the
        // OperationCanceledException handler.
        var (progress, ct) = DialogService.Instance.ShowProgressDialog("펌웨어 업로드");

        try
        {
            // Task.Run keeps the transfer off the UI thread. ReportProgress is passed as an extra
            // callback next to the dialog's progress reporter.
            await Task.Run(() => _firmwareService.UploadFirmwareAsync(FirmwareFilePath!, _firmwareKind, progress, ct, ReportProgress));
            DialogService.Instance.UpdateProgressMessage("컨트롤러 재부팅 대기 중…");
            // The controller gets 2.5 seconds to reboot before the first read-back attempt.
            await Task.Delay(2500, ct);
            DialogService.Instance.UpdateProgressMessage("펌웨어 적용 확인 중...");

            var expectedVersion = FirmwareService.ExtractVersion(FirmwareFileInfo);
            var controllerInfo = await ReadFirmwareInfoWithRetryAsync(ct);
            var reportedVersion = FirmwareService.ExtractVersion(controllerInfo);
            // If no version can be extracted from the file, success is still reported after a
            // warning. A version mismatch throws an IOException, which the general catch shows as
            // an alert.
            if (string.IsNullOrWhiteSpace(expectedVersion))
            {
                _logService.Warn($"펌웨어 파일 버전 추출 실패: {FirmwareFileInfo}");
            }
            else if (!expectedVersion.Equals(reportedVersion, StringComparison.OrdinalIgnoreCase))
            {
                // For example, file version "1.2" with no reply from the board gives a message
                // showing the "no response" label instead of an empty value.
                var reportedLabel = string.IsNullOrWhiteSpace(reportedVersion) ? "응답 없음" : reportedVersion;
                throw new IOException($"펌웨어 전송은 완료됐지만 적용 확인에 실패했습니다. 파일 버전={expectedVersion}, 컨트롤러 버전={reportedLabel}");
            }

            _logService.Info($"펌웨어 적용 확인 완료: {reportedVersion}");
            // The colour-mode gate is refreshed only after the new version is confirmed on the
            // board.
            RefreshColorModeGate();

            DialogService.Instance.CloseProgressDialog();
            DialogService.Instance.ShowToast("펌웨어 업로드 완료!", ToastType.Success);
        }
        catch (OperationCanceledException)
        {
            DialogService.Instance.CloseProgressDialog();
            DialogService.Instance.ShowToast("펌웨어 업로드 취소됨", ToastType.Warning);
        }
        catch (Exception ex)
        {
            // The progress dialog is closed before the alert so the two dialogs do not stack.
            DialogService.Instance.CloseProgressDialog();
            _logService.Error($"펌웨어 업로드 실패: {ex.Message}");
            await DialogService.Instance.ShowAlertAsync("펌웨어 업로드 실패", ex.Message, AlertType.Error);
        }
        finally
        {
            IsFirmwareUploading = false;
        }
    }

    /// <summary>
    /// Polls the board's info after reboot, up to 6 attempts with 2-second gaps between them, which
    /// adds at most 10 seconds of waiting plus read time. It returns an empty string if no attempt
    /// gets a reply, and the caller then treats the version as not confirmed.
    /// </summary>
    private async Task<string> ReadFirmwareInfoWithRetryAsync(CancellationToken ct)
    {
        const int maxAttempts = 6;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // Cancellation is checked before each read, not only during the delays.
            ct.ThrowIfCancellationRequested();

            // Passes retryOnDiagnosticAck as true, unlike the pre-upload read, which uses the
            // defaults.
            var raw = await _firmwareService.ReadFirmwareInfoAsync(IsAscii, ct, retryOnDiagnosticAck: true);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return raw;
            }

            if (attempt < maxAttempts)
            {
                _logService.Info($"펌웨어 적용 확인 중 — 응답 대기 {attempt}/{maxAttempts}");
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }

        return "";
    }

    [RelayCommand]
    private async Task SendR2UnlockAsync()
    {
        // A null or whitespace-only key is treated as empty and never sent.
        var key = (R2UnlockKey ?? "").Trim();
        if (key.Length == 0)
        {
            DialogService.Instance.ShowToast("unlock 키를 입력하세요.", ToastType.Warning);
            return;
        }

        // 출하 빌드는 R5를 지원하지 않아 무응답 → 안내.
        var r = await _messageService.SendAsciiCategoryAsync("R5", key, category: "변형 전환 OTA unlock");
        // A failed send maps to null, which ClassifyR2UnlockOutcome reports as no response.
        var outcome = ClassifyR2UnlockOutcome(r.IsSuccess ? r.Value : null);

        // 성공이 아니면(키 불일치/무응답) 기존 unlock 무장을 해제한다.
        if (ShouldDisarmR2UnlockAfterResend(outcome))
            DisarmR2Unlock("R2 재전송 실패(키 불일치/무응답)");

        // Any outcome other than Success has already disarmed the unlock above, so a failed retry
        // never leaves an older unlock in place.
        switch (outcome)
        {
            case R2UnlockOutcome.Success:
                // The unlock is tied to a snapshot of the current connection target. Switching
                // port, address or transport before uploading disarms it.
                _r2UnlockArmedTarget = BuildCommTargetSignature(_settingService.Current);
                _logService.Info("R2 unlock 성공 — 다음 OTA 1건만 변형 검사 면제(소진형)");
                DialogService.Instance.ShowToast("unlock 성공 — 곧바로 목표 변형 OTA를 1회 진행하세요. unlock은 1회성으로 소진됩니다.", ToastType.Success);
                break;
            case R2UnlockOutcome.KeyMismatch:
                _logService.Warn("R2 unlock 실패 — 키 불일치(![00R5F!])");
                DialogService.Instance.ShowToast("unlock 실패 — 키 불일치", ToastType.Error);
                break;
            default:
                _logService.Warn("R2 unlock 응답 없음/비정상 — 출하 빌드이거나 통신 문제");
                DialogService.Instance.ShowToast("출하 빌드는 이 명령을 지원하지 않거나 통신을 확인하세요", ToastType.Warning);
                break;
        }
    }

    /// <summary>R2 재전송 결과 분류: R5 응답이 성공이면 Success, 키 거부면 KeyMismatch,
    /// 그 외(R5 응답 아님/무응답)는 NotSupportedOrNoResponse.</summary>
    public static R2UnlockOutcome ClassifyR2UnlockOutcome(AsciiCategoryResult? result)
    {
        // Only a reply whose message type is exactly "R5" (ordinal compare) is classified further.
        // Anything else counts as no response.
        if (result == null) return R2UnlockOutcome.NotSupportedOrNoResponse;
        var parsed = result.Parsed;
        if (!string.Equals(parsed.MsgType, "R5", StringComparison.Ordinal))
            return R2UnlockOutcome.NotSupportedOrNoResponse; // R5 응답이 아님(무응답/타임아웃/echo)
        // Result and Data are joined and trimmed, then passed with the full result to
        // AsciiAck11a.Classify. Only its Success and RejectedAuth kinds map to distinct outcomes.
        return AsciiAck11a.Classify(result, (parsed.Result + parsed.Data).Trim()) switch
        {
            DibdProtocol.Codec.AsciiAckKind.Success => R2UnlockOutcome.Success,
            DibdProtocol.Codec.AsciiAckKind.RejectedAuth => R2UnlockOutcome.KeyMismatch,
            _ => R2UnlockOutcome.NotSupportedOrNoResponse,
        };
    }

    /// <summary>R2 재전송 결과가 성공이 아니면 기존 unlock 무장을 해제해야 하는지.</summary>
    public static bool ShouldDisarmR2UnlockAfterResend(R2UnlockOutcome outcome) =>
        outcome != R2UnlockOutcome.Success;

    /// <summary>현재 통신 대상에 armed인지(통신 대상이 바뀌면 자동 해제).</summary>
    private bool IsR2UnlockArmedForCurrentTarget()
    {
        // This is not a pure query: a target mismatch clears the armed state before it returns
        // false.
        if (_r2UnlockArmedTarget == null) return false;
        if (IsR2UnlockArmedFor(_r2UnlockArmedTarget, BuildCommTargetSignature(_settingService.Current))) return true;
        DisarmR2Unlock("통신 대상 변경");
        return false;
    }

    /// <summary>R2 unlock armed 해제 + 진단 로그.</summary>
    private void DisarmR2Unlock(string reason)
    {
        // Calling this more than once is harmless. It logs only when an unlock was actually armed.
        if (_r2UnlockArmedTarget == null) return;
        _r2UnlockArmedTarget = null;
        _logService.Debug($"{reason} — R2 unlock armed 해제");
    }

    /// <summary>armed 스냅샷이 현재 통신 대상과 같은지.</summary>
    public static bool IsR2UnlockArmedFor(string? armedTargetSignature, string currentTargetSignature) =>
        armedTargetSignature != null && string.Equals(armedTargetSignature, currentTargetSignature, StringComparison.Ordinal);

    /// <summary>통신 대상 시그니처(연결 종류+포트/주소+RS485 주소) — unlock armed 스냅샷 비교용(다른 보드에 무음 전환 방지).
    /// 색심도는 시그니처에 포함하지 않는다.</summary>
    public static string BuildCommTargetSignature(AppSettings cfg)
    {
        // The RS485 address is masked to its low 4 bits and written in hex. For example, 27 & 0xF
        // = 11 gives "addr=b", and a non-RS485 link always gives "addr=0".
        var addr = "addr=" + (cfg.IsRs485 ? (cfg.Rs485AddrNum & 0xF).ToString("x") : "0");
        // A serial target on COM3 with that address gives "Serial|COM3|addr=b". Transports not
        // listed use only the enum name, so any two targets of such a type compare as equal.
        return cfg.ConnectType switch
        {
            DibdProtocol.Transport.TransportType.Serial => $"Serial|{cfg.OpenPortName}|{addr}",
            DibdProtocol.Transport.TransportType.Tcp => $"Tcp|{cfg.TcpIp}:{cfg.TcpPort}|{addr}",
            DibdProtocol.Transport.TransportType.TcpServer => $"TcpServer|{cfg.ServerTcpAddr}:{cfg.ServerTcpPort}|{addr}",
            DibdProtocol.Transport.TransportType.Udp => $"Udp|{cfg.UdpIp}:{cfg.UdpPort}|{addr}",
            DibdProtocol.Transport.TransportType.Mqtt => $"Mqtt|{cfg.MqttBroker}:{cfg.MqttPort}|{cfg.MqttMac}|{addr}",
            DibdProtocol.Transport.TransportType.Bluetooth => $"Bluetooth|{cfg.BlePortName}|{addr}",
            _ => $"{cfg.ConnectType}|{addr}",
        };
    }

    /// <summary>API Key 허용 문자(영숫자 + -_.~).</summary>
    public static bool IsValidApiKeyChars(string key)
    {
        // An empty string returns true. Only ASCII letters and digits are accepted, so non-ASCII
        // letters fail.
        foreach (var c in key)
        {
            bool ok = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                || c == '-' || c == '_' || c == '.' || c == '~';
            if (!ok) return false;
        }
        return true;
    }

    [RelayCommand]
    private async Task SendApiKeyAsync()
    {
        // The character check runs first, so an empty key passes it and is then rejected by the
        // 8-character minimum.
        var key = (ApiKey ?? "").Trim();
        if (!IsValidApiKeyChars(key))
        {
            DialogService.Instance.ShowToast("API Key에 사용할 수 없는 문자가 있습니다(! [ ] 및 특수문자 제외).", ToastType.Warning);
            return;
        }
        if (key.Length < 8)
        {
            DialogService.Instance.ShowToast($"API Key는 {8}자 이상이어야 합니다.", ToastType.Warning);
            return;
        }
        // Keys must be between 8 and ApiKeyMaxLength characters, counted after trimming.
        if (key.Length > ApiKeyMaxLength)
        {
            DialogService.Instance.ShowToast($"API Key는 {ApiKeyMaxLength}자 이하여야 합니다.", ToastType.Warning);
            return;
        }
        // The connection type is checked only after the key itself is valid, so format errors are
        // reported first.
        if (!IsSerialDirectConnection())
        {
            DialogService.Instance.ShowToast("API Key 설정은 시리얼 직결에서만 동작합니다.", ToastType.Warning);
            return;
        }
        var r = await _messageService.SendAsciiCategoryAsync(
            "W0", key, category: "API Key 설정");
        // A failed send maps to null, which ClassifyApiKeyOutcome reports as a rejection or no
        // reply.
        HandleApiKeyOutcome(ClassifyApiKeyOutcome(r.IsSuccess ? r.Value : null), isDelete: false);
    }

    [RelayCommand]
    private async Task DeleteApiKeyAsync()
    {
        if (!IsSerialDirectConnection())
        {
            DialogService.Instance.ShowToast("API Key 삭제는 시리얼 직결에서만 동작합니다.", ToastType.Warning);
            return;
        }
        // Deletion sends the fixed payload " 1". ClassifyApiKeyOutcome accepts either W0 or W2
        // replies, so it handles both commands.
        var r = await _messageService.SendAsciiCategoryAsync(
            "W2",
            " 1",
            category: "API Key 삭제");
        HandleApiKeyOutcome(ClassifyApiKeyOutcome(r.IsSuccess ? r.Value : null), isDelete: true);
    }

    /// <summary>W0/W2 응답 → 사용자 메시지 + 로그. 삭제 성공 시 키 입력칸(<see cref="ApiKey"/>)을 비운다.</summary>
    private void HandleApiKeyOutcome(ApiKeyOutcome outcome, bool isDelete)
    {
        switch (outcome)
        {
            case ApiKeyOutcome.Success:
                string what = isDelete ? "삭제" : "설정";
                _logService.Info($"[W] API Key {what} 성공 — 재부팅 후 적용");
                // The input field is cleared only after a successful delete. A successful set
                // keeps the typed key in the field.
                if (ShouldClearApiKeyAfter(outcome, isDelete)) ApiKey = "";
                DialogService.Instance.ShowToast(isDelete
                    ? "API Key 삭제 성공 — 재부팅 후 적용됩니다."
                    : "API Key 설정 성공 — 웹 업로드·명령 API·웹 명령버튼이 잠깁니다(재부팅 후 적용).", ToastType.Success);
                break;
            case ApiKeyOutcome.FormatError:
                // The same FormatError outcome shows different text for delete, where it means the
                // confirm argument was missing, and for set, where it means the length range.
                _logService.Warn("[W] 형식·길이 오류(F1 또는 옛 E/S/L) — 키 비었거나 미확인 또는 8~32자 범위 밖");
                DialogService.Instance.ShowToast(isDelete
                    ? "API Key 삭제 거부 — 확인 인자 누락(미확인)."
                    : $"API Key 형식·길이 오류 — {8}~{ApiKeyMaxLength}자 범위를 확인하세요.", ToastType.Error);
                break;
            case ApiKeyOutcome.TooShort:
                _logService.Warn("[W] 키 너무 짧음(옛 fw S)");
                DialogService.Instance.ShowToast($"API Key가 너무 짧습니다({8}자 이상).", ToastType.Error);
                break;
            case ApiKeyOutcome.TooLong:
                _logService.Warn("[W] 키 너무 김(옛 fw L)");
                DialogService.Instance.ShowToast($"API Key가 너무 깁니다({ApiKeyMaxLength}자 이하).", ToastType.Error);
                break;
            case ApiKeyOutcome.NvsWriteFailed:
                _logService.Warn("[W] NVS 쓰기 실패(F5 또는 옛 W)");
                DialogService.Instance.ShowToast("API Key 저장 실패 — 보드 NVS 쓰기 오류.", ToastType.Error);
                break;
            default:
                _logService.Warn("[W] 거부(F4 망경유·F·line-echo)/무응답 — 시리얼 직결 아님 또는 통신 문제");
                DialogService.Instance.ShowToast("API Key 거부 — 시리얼 직결에서만 동작하거나 통신을 확인하세요.", ToastType.Warning);
                break;
        }
    }

    /// <summary>결과가 Success이고 삭제(W2) 동작일 때만 키 입력칸을 비운다.</summary>
    public static bool ShouldClearApiKeyAfter(ApiKeyOutcome outcome, bool isDelete) =>
        isDelete && outcome == ApiKeyOutcome.Success;

    private bool IsSerialDirectConnection() =>
        _settingService.Current.ConnectType == DibdProtocol.Transport.TransportType.Serial;

    /// <summary>W0/W2 응답을 ApiKeyOutcome으로 분류(Result+Data 문자열 비교).</summary>
    public static ApiKeyOutcome ClassifyApiKeyOutcome(AsciiCategoryResult? result)
    {
        // A null result means the send failed, and it is grouped with a non-serial rejection.
        if (result == null) return ApiKeyOutcome.RejectedNotSerialOrNoResponse;
        var parsed = result.Parsed;
        if (!string.Equals(parsed.MsgType, "W0", StringComparison.Ordinal)
            && !string.Equals(parsed.MsgType, "W2", StringComparison.Ordinal))
            return ApiKeyOutcome.RejectedNotSerialOrNoResponse; // W0/W2 응답이 아님(무응답/타임아웃/echo)
        // Both the current F-codes and older single-letter codes are mapped. For example, "0" and
        // "O" both mean success, and "F5" and "W" both mean an NVS write failure.
        return (parsed.Result + parsed.Data).Trim() switch
        {
            "0" => ApiKeyOutcome.Success,
            "F1" => ApiKeyOutcome.FormatError,                    // 형식·길이 또는 확인 인자 오류
            "F4" => ApiKeyOutcome.RejectedNotSerialOrNoResponse,  // 망경유(UDP/TCP/MQTT/BLE NUS) 비-시리얼 거부
            "F5" => ApiKeyOutcome.NvsWriteFailed,                 // NVS 쓰기 실패
            "F" => ApiKeyOutcome.RejectedNotSerialOrNoResponse,   // 비-시리얼 거부 / line-echo
            "O" => ApiKeyOutcome.Success,
            "E" => ApiKeyOutcome.FormatError,        // 옛 펌웨어 W0 실패(빈 키/echo 등 형식·미확인)
            "S" => ApiKeyOutcome.TooShort,
            "L" => ApiKeyOutcome.TooLong,
            "W" => ApiKeyOutcome.NvsWriteFailed,
            _ => ApiKeyOutcome.RejectedNotSerialOrNoResponse,
        };
    }

    /// <summary>펌웨어 파일 업로드 직전 모델 검사 결정 — 불일치면 차단이 기본.
    /// R2 unlock이 armed 상태에서 모델 숫자가 같은 변형 전환만 확인 후 진행을 허용한다.</summary>
    public static FirmwareModelCheckDecision DecideFirmwareModelCheck(
        string? controllerModel, string? fileModel, bool r2UnlockArmed,
        string? controllerColorToken = null, string? fileColorToken = null)
    {
        // When either model is unknown, the check lets the upload go ahead rather than block it.
        if (string.IsNullOrEmpty(controllerModel) || string.IsNullOrEmpty(fileModel))
            return FirmwareModelCheckDecision.Proceed; // 정보 부족 — 검사 보류
        // Model names match case-insensitively, so "pd318sd" and "PD318SD" proceed.
        if (controllerModel.Equals(fileModel, StringComparison.OrdinalIgnoreCase))
            return FirmwareModelCheckDecision.Proceed; // 모델 일치
        // A variant switch needs both an armed unlock and an equal model number. A different
        // number is always blocked, even when unlocked.
        if (r2UnlockArmed && IsVariantOnlyMismatch(controllerModel, fileModel))
            return FirmwareModelCheckDecision.ConfirmVariantSwitch; // 변형 전환 1회성 OTA
        return FirmwareModelCheckDecision.Block; // 라인업 전환 또는 armed 없는 변형 전환
    }

    /// <summary>모델 숫자가 같고 문자(크기)만 다른 변형 전환인지(예: PD318SD→PD318SE).</summary>
    private static bool IsVariantOnlyMismatch(string? controllerModel, string? fileModel)
    {
        // If either name fails to parse, it is not a variant-only mismatch, so differing models
        // fall through to Block.
        var c = DibdProtocol.Model.BoardModel.TryParse(controllerModel);
        var f = DibdProtocol.Model.BoardModel.TryParse(fileModel);
        return c != null && f != null && c.Number == f.Number;
    }

    /// <summary>보드 굽기 세대와 펌웨어 파일 세대가 둘 다 알려져 있고 서로 다른지.</summary>
    public static bool IsGenerationMismatch(string? boardGeneration, string? fileGeneration)
        => !string.IsNullOrEmpty(boardGeneration) && !string.IsNullOrEmpty(fileGeneration)
            && !boardGeneration.Equals(fileGeneration, StringComparison.Ordinal);

    /// <summary>
    /// With no colour token the bare model is returned. A null model with token X gives "|X".
    /// </summary>
    private static string? ModelSignature(string? modelId, string? colorToken)
    {
        var modelOnly = modelId;
        return string.IsNullOrEmpty(colorToken) ? modelOnly : $"{modelOnly}|{colorToken}";
    }
}
