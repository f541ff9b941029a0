/*
 * A view model sends manual requests to a device through MessageService, one ASCII request per
 * command, and writes a readable outcome into ResponseText. Every command follows the same
 * pattern: it sets IsSending, awaits the service, formats either the reply or the result's Error,
 * and clears IsSending in finally so the flag drops even when the call throws. The plain commands
 * call SendAsciiAsync with a type code and a payload. The category commands call
 * SendAsciiCategoryAsync and may read an optional JSON part of the reply.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Services;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalnoDex.Desktop.ViewModels;

public partial class AsciiMessageViewModel : ObservableObject
{
    private readonly MessageService _messageService;
    private readonly LogService _logService;

    [ObservableProperty] private string _messageText = "Hello";
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private string _responseText = "";
    /// <summary>
    /// This prefix is joined to MessageText with no separator, so the device receives the attribute
    /// string followed directly by the text.
    /// </summary>
    [ObservableProperty] private string _attributes = "/C3/E0101/S2002/F0003";
    [ObservableProperty] private bool _isPageMessage;
    [ObservableProperty] private int _pageNumber;

    public AsciiMessageViewModel(MessageService messageService, LogService logService)
    {
        _messageService = messageService;
        _logService = logService;
    }

    [RelayCommand]
    private async Task SendMessageAsync()
    {
        IsSending = true;
        try
        {
            var msgType = IsPageMessage ? "1" : "0";
            var content = Attributes + MessageText;
            var result = await _messageService.SendAsciiAsync(msgType, content);
            // A reply Result of "0" shows as success and any other code as failure, while a failed
            // call shows the service's error instead.
            ResponseText = result.IsSuccess
                ? $"응답: {result.Value.Result} ({(result.Value.Result == "0" ? "성공" : "실패")})"
                : $"실패: {result.Error}";
        }
        finally
        {
            IsSending = false;
        }
    }

    [RelayCommand]
    private async Task ReadTimeAsync()
    {
        IsSending = true;
        try
        {
            var result = await _messageService.SendAsciiAsync("31", "");
            ResponseText = result.IsSuccess ? $"시간: {result.Value.Data}" : $"실패: {result.Error}";
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private async Task SyncTimeAsync()
    {
        IsSending = true;
        try
        {
            // The payload is 14 characters: yyMMdd, then one weekday digit from DayOfWeek (Sunday
            // 0 through Saturday 6), then the 24-hour HHmmss of local time, then a fixed trailing
            // 0.
            var now = DateTime.Now;
            var dayOfWeek = (int)now.DayOfWeek;
            var payload = $"{now:yyMMdd}{dayOfWeek}{now:HHmmss}0";
            var result = await _messageService.SendAsciiAsync("30", payload);
            ResponseText = result.IsSuccess ? $"시간 동기화 완료" : $"실패: {result.Error}";
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private async Task SetBrightnessAsync()
    {
        IsSending = true;
        try
        {
            var result = await _messageService.SendAsciiAsync("50", "50");
            ResponseText = result.IsSuccess ? $"밝기 설정 완료" : $"실패: {result.Error}";
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private async Task ReadFirmwareInfoAsync()
    {
        IsSending = true;
        try
        {
            var result = await _messageService.SendAsciiAsync("81", "");
            ResponseText = result.IsSuccess ? $"펌웨어: {result.Value.Data}" : $"실패: {result.Error}";
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private async Task ReadFirmwareVersionJsonAsync()
    {
        IsSending = true;
        try
        {
            var result = await _messageService.SendAsciiCategoryAsync("M2", "");
            if (!result.IsSuccess)
            {
                ResponseText = $"실패: {result.Error}";
                return;
            }

            var json = result.Value.Json;
            // Because of the null-conditional, a missing JSON part compares as not true. That case
            // and a reply lacking v or clk both fall back to the raw parsed data, so the version
            // line needs both keys.
            if (json?.Fields.TryGetValue("v", out var v) == true
                && json.Fields.TryGetValue("clk", out var clk))
            {
                ResponseText = $"버전: {v.GetString()} / clk: {clk.GetInt32()}";
            }
            else
            {
                ResponseText = $"M2 응답(비JSON): {result.Value.Parsed.Data}";
            }
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private async Task WriteBrightnessCategoryAsync()
    {
        IsSending = true;
        try
        {
            // Success here is judged on the parsed Result code as well as the call, so a request
            // that was delivered but rejected by the device shows as failure.
            var result = await _messageService.SendAsciiCategoryAsync("J0", "50");
            ResponseText = result.IsSuccess
                ? $"밝기(J0) 설정: {(result.Value.Parsed.Result == "0" ? "성공" : "실패")}"
                : $"실패: {result.Error}";
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private async Task ReadSystemStatusJsonAsync()
    {
        IsSending = true;
        try
        {
            var result = await _messageService.SendAsciiCategoryAsync("NF", "");
            if (!result.IsSuccess)
            {
                ResponseText = $"실패: {result.Error}";
                return;
            }

            var json = result.Value.Json;
            // Any JSON reply is shown whole as RawJson, with no fields picked out.
            ResponseText = json != null
                ? $"시스템 상태: {json.RawJson}"
                : $"NF 응답(비JSON): {result.Value.Parsed.Data}";
        }
        finally { IsSending = false; }
    }
}
