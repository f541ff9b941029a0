/*
 * Sends play (V3) and stop (V4) commands to the board through the message service, then sorts the
 * single reply into one of four outcomes that drive a log entry and a toast. Both commands hold
 * IsBusy for the whole exchange and return at once if another operation already holds it.
 * ClassifyPlaybackOutcome checks the reply in order: its message type, then a two-character "F?"
 * code in the combined result and data text, then the JSON play field. That field must be 1 after
 * play and 0 after stop. Only a Success outcome changes PlayingText.
 */
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Services;
using DibdProtocol.Dcv2;

namespace DalnoDex.Desktop.ViewModels;

public partial class Dcv2ViewModel
{
    /// <summary>V3 재생 데이터 — 공백 + 항목 id.</summary>
    internal static string BuildPlayData(string id) => $" {id}";

    [RelayCommand]
    private async Task PlayAsync()
    {
        // Returning while busy keeps a second command from overlapping one that is still waiting
        // for its reply.
        if (IsBusy) return;
        if (SelectedItem is null)
        {
            _dialogService.ShowToast("재생할 미디어를 먼저 선택하세요.", ToastType.Info);
            return;
        }
        var selectedId = SelectedItem.Id;                   // 전송 중 선택이 바뀌어도 지금 누른 항목으로 결과 기록
        var selectedName = SelectedItem.Name;

        IsBusy = true;
        try
        {
            // A failed send leaves no reply to classify, so the method ends with an error toast
            // and PlayingText unchanged.
            var send = await _messageService.SendAsciiCategoryAsync(
                "V3", BuildPlayData(selectedId), default, null, false, "DCV2 콘텐츠 재생");
            if (!send.IsSuccess)
            {
                _logService.Warn($"[V3] 재생 전송 실패: {send.Error}");
                _dialogService.ShowToast("재생 명령을 보내지 못했습니다 — 통신을 확인하세요", ToastType.Error);
                return;
            }

            // A board that started playback reports play = 1, so a reply of V3 with {"play": 1} is
            // Success, while {"play": 0} falls through to the default branch.
            switch (ClassifyPlaybackOutcome(send.Value, expectedMsgType: "V3", expectedPlayValue: 1))
            {
                case Dcv2PlaybackOutcome.Success:
                    _logService.Info($"[V3] 콘텐츠 재생 — id={selectedId}");
                    PlayingText = $"재생 중: {selectedName}";
                    _dialogService.ShowToast("재생을 시작했습니다.", ToastType.Success);
                    break;
                case Dcv2PlaybackOutcome.NotSupported:
                    _logService.Warn("[V3] 미지원 (F3)");
                    _dialogService.ShowToast("이 펌웨어는 재생 명령을 지원하지 않습니다.", ToastType.Warning);
                    break;
                case Dcv2PlaybackOutcome.Rejected:
                    _logService.Warn("[V3] 거부됨");
                    _dialogService.ShowToast("전광판이 재생 요청을 거부했습니다.", ToastType.Error);
                    break;
                // The default branch covers NoResponseOrUnknown and any other enum value.
                default:
                    _logService.Warn("[V3] 응답 미확인 — 무응답·에코·비정상");
                    _dialogService.ShowToast("재생 결과를 확인하지 못했습니다 — 통신을 확인하세요", ToastType.Warning);
                    break;
            }
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Stop needs no selected item; it always sends the constant StopData.
    /// </summary>
    [RelayCommand]
    private async Task StopAsync()
    {
        if (IsBusy) return;

        IsBusy = true;
        try
        {
            var send = await _messageService.SendAsciiCategoryAsync(
                "V4", StopData, default, null, false, "DCV2 재생 중지");
            if (!send.IsSuccess)
            {
                _logService.Warn($"[V4] 중지 전송 실패: {send.Error}");
                _dialogService.ShowToast("중지 명령을 보내지 못했습니다 — 통신을 확인하세요", ToastType.Error);
                return;
            }

            // After a stop the board must report play = 0; a V4 reply still showing play = 1 is
            // treated as unconfirmed.
            switch (ClassifyPlaybackOutcome(send.Value, expectedMsgType: "V4", expectedPlayValue: 0))
            {
                case Dcv2PlaybackOutcome.Success:
                    _logService.Info("[V4] 재생 중지");
                    // PlayingText is cleared only here, so the "playing" label stays if the stop
                    // is rejected, unsupported or unconfirmed.
                    PlayingText = string.Empty;
                    _dialogService.ShowToast("재생을 중지했습니다.", ToastType.Success);
                    break;
                case Dcv2PlaybackOutcome.NotSupported:
                    _logService.Warn("[V4] 미지원 (F3)");
                    _dialogService.ShowToast("이 펌웨어는 재생 명령을 지원하지 않습니다.", ToastType.Warning);
                    break;
                case Dcv2PlaybackOutcome.Rejected:
                    _logService.Warn("[V4] 거부됨");
                    _dialogService.ShowToast("전광판이 중지 요청을 거부했습니다.", ToastType.Error);
                    break;
                default:
                    _logService.Warn("[V4] 응답 미확인 — 무응답·에코·비정상");
                    _dialogService.ShowToast("중지 결과를 확인하지 못했습니다 — 통신을 확인하세요", ToastType.Warning);
                    break;
            }
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// V3·V4 <b>단일</b> 응답 판별.
    /// </summary>
    /// <remarks>
    /// 응답 종류가 기대값과 다르면 확인되지 않음으로 본다. 본문이 "F3" 이면 NotSupported, 그 밖의 "F?" 는 Rejected.
    /// JSON 의 play 필드가 기대값과 같을 때만 Success 로 판정한다.
    /// </remarks>
    internal static Dcv2PlaybackOutcome ClassifyPlaybackOutcome(
        AsciiCategoryResult result, string expectedMsgType, int expectedPlayValue)
    {
        // A null result counts the same as no reply at all.
        if (result is null) return Dcv2PlaybackOutcome.NoResponseOrUnknown;

        var parsed = result.Parsed;
        // The ordinal comparison is case-sensitive, so a reply of another type, or "v3" in lower
        // case, is never accepted as the answer.
        if (!string.Equals(parsed.MsgType, expectedMsgType, StringComparison.Ordinal))
            return Dcv2PlaybackOutcome.NoResponseOrUnknown;

        // Result and Data are joined, with null read as empty, before trimming. For example,
        // Result "F" with Data "3" gives "F3", which is NotSupported, and " F1 " trims to "F1",
        // which is Rejected.
        var body = (parsed.Result ?? string.Empty) + (parsed.Data ?? string.Empty);
        var t = body.Trim();
        // Only a body of exactly two characters starting with 'F' is a failure code; "F12" or "OK"
        // goes on to the JSON check.
        if (t.Length == 2 && t[0] == 'F')
            return t[1] == '3' ? Dcv2PlaybackOutcome.NotSupported : Dcv2PlaybackOutcome.Rejected;

        var jr = result.Json;
        // Success needs all four: a JSON body, a "play" field, a value TryGetPlayValue can read,
        // and a match with the expected value.
        if (jr != null && jr.Fields.TryGetValue("play", out var playElem) &&
            TryGetPlayValue(playElem, out var v) && v == expectedPlayValue)
            return Dcv2PlaybackOutcome.Success;

        return Dcv2PlaybackOutcome.NoResponseOrUnknown;
    }

    /// <summary>JSON 의 play 필드 값 파싱 — 숫자(<c>"play": 1</c>) 또는 문자열(<c>"1"</c>) 모두 허용.</summary>
    private static bool TryGetPlayValue(System.Text.Json.JsonElement elem, out int value)
    {
        // A string such as "1" goes through int.TryParse, which also accepts surrounding
        // whitespace. A number must fit Int32 with no fraction, so 1.5 fails. Booleans, null and
        // objects give -1 and false.
        switch (elem.ValueKind)
        {
            case System.Text.Json.JsonValueKind.String when int.TryParse(elem.GetString(), out var fromStr):
                value = fromStr;
                return true;
            case System.Text.Json.JsonValueKind.Number when elem.TryGetInt32(out var fromNum):
                value = fromNum;
                return true;
            default:
                value = -1;
                return false;
        }
    }
}
