/*
 * Keeps ten editable message slots, each with a live hex byte preview in the selected encoding,
 * and sends one chosen slot through MessageService. A slot's setter recomputes only that slot's
 * preview, while changing the encoding recomputes all ten. The constructor loads the slots and
 * settings through SettingService before computing previews, and SaveMessages writes back the same
 * keys. Sending parses the slot's text to choose a raw, caller-prefixed or mixed send, then raises
 * MessageSent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalnoDex.Desktop.Services;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>
/// ASCII 다중메시지 전용 ViewModel
/// </summary>
public partial class MultiMessageViewModel : ObservableObject
{
    private readonly MessageService _messageService;
    private readonly SettingService _settingService;
    private readonly LogService _logService;

    /// <summary>
    /// Slots are addressed by zero-based index 0–9 through GetMsg, while logs and setting keys
    /// number them 1–10.
    /// </summary>
    [ObservableProperty] private string _msg1 = "";
    [ObservableProperty] private string _msg2 = "";
    [ObservableProperty] private string _msg3 = "";
    [ObservableProperty] private string _msg4 = "";
    [ObservableProperty] private string _msg5 = "";
    [ObservableProperty] private string _msg6 = "";
    [ObservableProperty] private string _msg7 = "";
    [ObservableProperty] private string _msg8 = "";
    [ObservableProperty] private string _msg9 = "";
    [ObservableProperty] private string _msg10 = "";

    /// <summary>
    /// Held as an int and cast to AsciiEncoding; any value the preview switch does not name falls
    /// back to EUC-KR there.
    /// </summary>
    [ObservableProperty] private int _encodingIndex;
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private bool _isByteViewerVisible;

    /// <summary>
    /// "-" matches what ComputeBytes returns for an empty slot, so previews start consistent before
    /// loading.
    /// </summary>
    [ObservableProperty] private string _bytes1 = "-";
    [ObservableProperty] private string _bytes2 = "-";
    [ObservableProperty] private string _bytes3 = "-";
    [ObservableProperty] private string _bytes4 = "-";
    [ObservableProperty] private string _bytes5 = "-";
    [ObservableProperty] private string _bytes6 = "-";
    [ObservableProperty] private string _bytes7 = "-";
    [ObservableProperty] private string _bytes8 = "-";
    [ObservableProperty] private string _bytes9 = "-";
    [ObservableProperty] private string _bytes10 = "-";

    /// <summary>
    /// Receives the slot text after each send attempt that got past validation, including one that
    /// threw.
    /// </summary>
    public Action<string>? MessageSent { get; set; }

    public MultiMessageViewModel(
        MessageService messageService,
        SettingService settingService,
        LogService logService)
    {
        _messageService = messageService;
        _settingService = settingService;
        _logService = logService;
        // Loading runs the change handlers under whatever encoding is current at each step; the
        // full recompute afterwards makes every preview reflect the final encoding.
        LoadMessages();
        RecomputeAllBytes();
    }

    partial void OnMsg1Changed(string value) => Bytes1 = ComputeBytes(value);
    partial void OnMsg2Changed(string value) => Bytes2 = ComputeBytes(value);
    partial void OnMsg3Changed(string value) => Bytes3 = ComputeBytes(value);
    partial void OnMsg4Changed(string value) => Bytes4 = ComputeBytes(value);
    partial void OnMsg5Changed(string value) => Bytes5 = ComputeBytes(value);
    partial void OnMsg6Changed(string value) => Bytes6 = ComputeBytes(value);
    partial void OnMsg7Changed(string value) => Bytes7 = ComputeBytes(value);
    partial void OnMsg8Changed(string value) => Bytes8 = ComputeBytes(value);
    partial void OnMsg9Changed(string value) => Bytes9 = ComputeBytes(value);
    partial void OnMsg10Changed(string value) => Bytes10 = ComputeBytes(value);
    partial void OnEncodingIndexChanged(int value) => RecomputeAllBytes();

    private void RecomputeAllBytes()
    {
        Bytes1 = ComputeBytes(Msg1);
        Bytes2 = ComputeBytes(Msg2);
        Bytes3 = ComputeBytes(Msg3);
        Bytes4 = ComputeBytes(Msg4);
        Bytes5 = ComputeBytes(Msg5);
        Bytes6 = ComputeBytes(Msg6);
        Bytes7 = ComputeBytes(Msg7);
        Bytes8 = ComputeBytes(Msg8);
        Bytes9 = ComputeBytes(Msg9);
        Bytes10 = ComputeBytes(Msg10);
    }

    /// <summary>
    /// Returns the byte count followed by the bytes as space-separated hex; for example "AB" under
    /// EUC-KR gives bytes 0x41 0x42, which BitConverter renders "41-42", shown as "2B: 41 42".
    /// </summary>
    private string ComputeBytes(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return "-";
        var encoding = (AsciiEncoding)EncodingIndex;
        byte[] bytes = encoding switch
        {
            AsciiEncoding.Utf16Be => System.Text.Encoding.BigEndianUnicode.GetBytes(msg),
            AsciiEncoding.Utf8 or AsciiEncoding.Utf8Unicode => System.Text.Encoding.UTF8.GetBytes(msg),
            _ => System.Text.Encoding.GetEncoding("EUC-KR").GetBytes(msg)
        };
        return $"{bytes.Length}B: {BitConverter.ToString(bytes).Replace('-', ' ')}";
    }

    /// <summary>
    /// Out-of-range indexes give "", which SendSingleAsync treats as nothing to send.
    /// </summary>
    private string GetMsg(int index) => index switch
    {
        0 => Msg1, 1 => Msg2, 2 => Msg3, 3 => Msg4, 4 => Msg5,
        5 => Msg6, 6 => Msg7, 7 => Msg8, 8 => Msg9, 9 => Msg10,
        _ => ""
    };

    [RelayCommand]
    private async Task SendSingleAsync(string? indexStr)
    {
        // The command parameter arrives as text; non-numeric input or a blank slot returns without
        // sending or touching IsSending.
        if (!int.TryParse(indexStr, out int index)) return;
        var msg = GetMsg(index);
        if (string.IsNullOrWhiteSpace(msg)) return;

        IsSending = true;
        try
        {
            var encoding = (AsciiEncoding)EncodingIndex;
            _logService.Info($"다중메시지 #{index + 1} 전송: {msg}");
            await SendAsciiSmartAsync(msg, encoding);
        }
        finally
        {
            // Clears IsSending and invokes MessageSent, if set, even when the send throws; the
            // exception still propagates after this block.
            IsSending = false;
            _logService.Debug($"표출창: 발화 다중입력 #{index + 1}");
            MessageSent?.Invoke(msg);
        }
    }

    /// <summary>
    /// ASCII 메시지 전송.
    /// "![...!]" 형식이면 내부 세 번째 글자를 caller 문자로 쓰고,
    /// 나머지에 "/T"가 있으면 마지막 "/T" 뒤 한 글자까지를 caller, 그 뒤를 msg로 나눠 혼합 전송한다.
    /// 그 외에는 원문 그대로 전송한다.
    /// </summary>
    private async Task SendAsciiSmartAsync(string msg, AsciiEncoding encoding, System.Threading.CancellationToken ct = default)
    {
        // Surrounding whitespace is dropped, so every branch sends the trimmed text rather than
        // the slot as typed.
        string trimmed = msg.Trim();

        if (trimmed.StartsWith("![") && trimmed.EndsWith("!]"))
        {
            // Example: "![AB1hello/TxWorld!]" gives inner "AB1hello/TxWorld", callerChar "1" and
            // payload "hello/TxWorld"; an inner shorter than three characters falls through to the
            // raw send of the whole trimmed text.
            string inner = trimmed[2..^2];
            if (inner.Length >= 3)
            {
                string callerChar = inner.Substring(2, 1);
                string payload = inner[3..];

                // /T 이후 msg 인식 (인코딩별 /T 접미사)
                if (encoding != default)
                {
                    // Reached only for a non-zero encoding value. The last /T counts only if at
                    // least one character follows it; for "hello/TxWorld" tIdx is 5, msgStart
                    // becomes 8, caller is "hello/Tx" and msgText is "World", which may also be
                    // empty.
                    int tIdx = payload.LastIndexOf("/T", StringComparison.Ordinal);
                    if (tIdx >= 0 && tIdx + 2 < payload.Length)
                    {
                        int msgStart = tIdx + 2;
                        msgStart++; // /T는 2바이트 — 적어도 한 글자는 들어와야 함
                        string caller = payload[..msgStart];
                        string msgText = payload[msgStart..];

                        // Only the text after the caller part is pre-encoded; the full trimmed
                        // string goes along as messageText.
                        byte[] msgBytes = MessageService.Encode(msgText, encoding);

                        await _messageService.SendAsciiMixedAsync(callerChar, caller, msgBytes, ct, messageText: trimmed);
                        return;
                    }
                }

                // Reached when the encoding is the zero value or the payload has no /T followed by
                // a character.
                await _messageService.SendAsciiAsync(callerChar, payload, encoding, ct);
                return;
            }
        }

        await _messageService.SendAsciiRawAsync(trimmed, encoding, ct);
    }

    public void SaveMessages()
    {
        // Keys must stay identical to those read in LoadMessages; the byte-viewer flag is stored
        // as "1" or "0".
        var dict = new Dictionary<string, string>
        {
            ["ascMsg1"] = Msg1, ["ascMsg2"] = Msg2, ["ascMsg3"] = Msg3,
            ["ascMsg4"] = Msg4, ["ascMsg5"] = Msg5, ["ascMsg6"] = Msg6,
            ["ascMsg7"] = Msg7, ["ascMsg8"] = Msg8, ["ascMsg9"] = Msg9,
            ["ascMsg10"] = Msg10,
            ["multiMsgEncoding"] = EncodingIndex.ToString(),
            ["multiMsgByteViewer"] = IsByteViewerVisible ? "1" : "0"
        };
        // All twelve values are handed over in a single SetProperties call.
        _settingService.SetProperties(dict);
    }

    private void LoadMessages()
    {
        Msg1 = _settingService.GetProperty("ascMsg1");
        Msg2 = _settingService.GetProperty("ascMsg2");
        Msg3 = _settingService.GetProperty("ascMsg3");
        Msg4 = _settingService.GetProperty("ascMsg4");
        Msg5 = _settingService.GetProperty("ascMsg5");
        Msg6 = _settingService.GetProperty("ascMsg6");
        Msg7 = _settingService.GetProperty("ascMsg7");
        Msg8 = _settingService.GetProperty("ascMsg8");
        Msg9 = _settingService.GetProperty("ascMsg9");
        Msg10 = _settingService.GetProperty("ascMsg10");
        // Only the exact string "1" turns the viewer on; anything else, including a missing value,
        // leaves it off.
        IsByteViewerVisible = _settingService.GetProperty("multiMsgByteViewer") == "1";
        // Set last, so a changed value triggers RecomputeAllBytes; a missing or non-numeric value
        // leaves the index at 0.
        if (int.TryParse(_settingService.GetProperty("multiMsgEncoding"), out int enc))
            EncodingIndex = enc;
    }
}
