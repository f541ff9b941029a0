/*
 * Reads and writes two afterimage delay values, before and after, each a number from 0 to 99.
 * Reading first refreshes the firmware cache. It then tries the P1 category command when the
 * message service allows it. It falls back to the legacy B5 request with data "0" when P1 is
 * skipped, unsupported, failed or unparseable. Sending clamps both boxes, pads them to two digits
 * and passes them to the service's fallback send with the P1 and B4 codes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DibdProtocol.Protocol;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

public partial class AfterimageDelayWindow : Window
{
    private readonly MessageService _msg;
    private readonly LogService _log;
    private readonly ConnectionService _conn;

    public AfterimageDelayWindow(MessageService msg, LogService log, ConnectionService conn)
    {
        InitializeComponent();
        _msg = msg; _log = log; _conn = conn;
    }

    private async void OnRead(object sender, RoutedEventArgs e)
    {
        // 이미지 현시 딜레이 읽기 = B5 (legacy) / P1 (신규).
        // 본문 형식: "NN NN" 두 값을 공백으로 구분.
        var body = await ReadImageFadeBodyAsync();
        // A null body leaves both boxes unchanged with no message here. A body that does not split
        // into two values is logged and shown as a format error.
        if (body != null && TryParseFade(body, out var before, out var after))
        {
            txtBefore.Text = before;
            txtAfter.Text = after;
            _log.Info($"잔상 딜레이 읽기: Before={before}, After={after}");
        }
        else if (body != null)
        {
            // 읽기 실패로 명시 — log.Warn + ShowToast(Error).
            _log.Warn($"[FAIL] 잔상 딜레이 읽기 — 응답 형식을 해석하지 못했습니다: \"{body}\"");
            DialogService.Instance.ShowToast("잔상 딜레이 읽기 실패 — 응답 형식 오류", ToastType.Error);
        }
    }

    /// <summary>응답 body "NN NN" 추출: 신형은 P1, 구형은 B5.</summary>
    private async Task<string?> ReadImageFadeBodyAsync()
    {
        await _msg.EnsureFirmwareCacheForReadAsync(_conn);
        if (_msg.ShouldUseCategoryCommand(_conn))
        {
            var p1Raw = _msg.BuildAsciiPacketDisplay("B5", "0");
            var p1 = await _msg.SendAsciiCategoryAsync("P1", "", rawPacketDisplayOverride: p1Raw);
            if (p1.IsSuccess && p1.Value != null && !MessageService.IsCategoryUnsupported(p1.Value))
            {
                // Result and data are joined with no separator, so the space between the two
                // values must already be in the reply.
                var combined = p1.Value.Parsed.Result + p1.Value.Parsed.Data;
                // This parse only checks the shape of the reply; the joined string is returned and
                // parsed again in OnRead.
                if (TryParseFade(combined, out _, out _)) return combined;
                _log.Debug($"신 거부 → 구 재전송: P1 응답 \"{combined}\"이 fade 2값 파싱 실패 → legacy B5");
            }
            else
            {
                _log.Debug("신 거부 → 구 재전송: P1 미지원('F')/실패 → legacy B5");
            }
        }
        var r = await _msg.SendAsciiAsync("B5", "0"); // legacy: data "0" (읽기 요청)
        if (r.IsSuccess && r.Value != null) return r.Value.Result + r.Value.Data;
        return null;
    }

    /// <summary>본문 "NN NN" (공백 구분) 을 before/after 로 분리.</summary>
    public static bool TryParseFade(string body, out string before, out string after)
    {
        before = "";
        after = "";
        // Extra whitespace collapses, so " 05  12 " gives 05 and 12. Any third token is ignored,
        // and neither value is checked to be numeric.
        var parts = body.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        before = parts[0];
        after = parts[1];
        return true;
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // Non-numeric text becomes 0, and values are clamped and padded, so boxes holding "7" and
        // "150" send "07 99".
        if (!int.TryParse(txtBefore.Text, out var before)) before = 0;
        if (!int.TryParse(txtAfter.Text, out var after)) after = 0;
        before = Math.Clamp(before, 0, 99);
        after = Math.Clamp(after, 0, 99);
        var beforeStr = before.ToString("D2");
        var afterStr = after.ToString("D2");
        await _msg.SendCommandWithFallbackAsync(_conn, "P1", "B4",
            $"{beforeStr} {afterStr}", loggingLabel: "잔상딜레이");
    }

    private void OnBeforeUp(object sender, RoutedEventArgs e) => SpinValue(txtBefore, 1);
    private void OnBeforeDown(object sender, RoutedEventArgs e) => SpinValue(txtBefore, -1);
    private void OnAfterUp(object sender, RoutedEventArgs e) => SpinValue(txtAfter, 1);
    private void OnAfterDown(object sender, RoutedEventArgs e) => SpinValue(txtAfter, -1);

    private static void SpinValue(TextBox tb, int delta)
    {
        if (!int.TryParse(tb.Text, out var v)) v = 0;
        // Clamping stops at the ends rather than wrapping: 99 plus one stays 99 and 0 minus one
        // stays 0. The box gets the unpadded number.
        v = Math.Clamp(v + delta, 0, 99);
        tb.Text = v.ToString();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
