/*
 * Turns the bound message, display options and brightness into protocol payloads and sends them
 * through MessageService. Each command sets IsSending for the length of the send and clears it in
 * a finally block, even if the send throws. The reply, or the error from a failed result, is
 * written to ResponseText. A message payload is a fixed options prefix, then a color byte at
 * HeaderLength, then the EUC-KR text starting at TextOffset.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.Helpers;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.ViewModels;

public partial class HexMessageViewModel : ObservableObject
{
    private readonly MessageService _messageService;
    private readonly LogService _logService;

    [ObservableProperty] private string _messageText = "Hello";
    [ObservableProperty] private string _responseText = "";
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private int _brightness = 50;
    [ObservableProperty] private int _fontSizeIndex = 3;
    [ObservableProperty] private int _effectIndex = 1;
    [ObservableProperty] private int _colorIndex = 7;
    [ObservableProperty] private int _repeatCount = 99;
    [ObservableProperty] private int _holdTime = 2;
    [ObservableProperty] private int _speed = 20;

    public HexMessageViewModel(MessageService messageService, LogService logService)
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
            byte[] content = DibdProtocol.Codec.EncodingConverter.ToEucKr(MessageText);
            // The payload is sized to TextOffset plus the encoded text length, so the text fills
            // it to the end.
            byte[] payload = new byte[MessagePayloadBuilder.TextOffset + content.Length];
            // The sixteen-byte options prefix casts each int to byte, so values above 255 wrap
            // around. Speed is halved first, so the default 20 is sent as 10.
            byte[] prefix = [(byte)0, (byte)0, (byte)RepeatCount, (byte)1, (byte)0,
                (byte)FontSizeIndex, (byte)EffectIndex, (byte)1, (byte)0,
                (byte)(Speed / 2), (byte)HoldTime, 0, 0, 0, 0, 0];
            prefix.CopyTo(payload, 0);
            // The color byte is written after the prefix copy, so the prefix cannot overwrite it.
            payload[MessagePayloadBuilder.HeaderLength] = (byte)ColorIndex;
            content.CopyTo(payload, MessagePayloadBuilder.TextOffset);

            var result = await _messageService.SendHexAsync(HexCommand.SendMessage, payload);
            // On success the reply's command code is shown as two hex digits.
            ResponseText = result.IsSuccess ? $"성공 (CMD=0x{(byte)result.Value!.Cmd:X2})" : $"실패: {result.Error}";
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private async Task SendEchoAsync()
    {
        IsSending = true;
        try
        {
            // The echo payload is the ten ASCII digits, and the reply data is shown as hex.
            byte[] echoPayload = "0123456789"u8.ToArray();
            var result = await _messageService.SendHexAsync(HexCommand.Echo, echoPayload);
            ResponseText = result.IsSuccess
                ? $"Echo 응답: {DibdProtocol.Codec.EncodingConverter.BytesToHex(result.Value!.Data)}"
                : $"실패: {result.Error}";
        }
        finally { IsSending = false; }
    }

    [RelayCommand]
    private async Task SetBrightnessAsync()
    {
        IsSending = true;
        try
        {
            // Brightness is sent as a single byte, so 256 would wrap to 0.
            var result = await _messageService.SendHexAsync(HexCommand.SetBrightness, [(byte)Brightness]);
            ResponseText = result.IsSuccess ? "밝기 설정 완료" : $"실패: {result.Error}";
        }
        finally { IsSending = false; }
    }
}
