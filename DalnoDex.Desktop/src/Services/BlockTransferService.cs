/*
 * Sends data to the device through the message service as add-raw-data hex commands. Data goes
 * either as a byte buffer split into 1024-byte blocks or as one schedule entry packed into a
 * single frame. Block transfer stops at the first failed send and only logs it, so the caller gets
 * no failure signal. The schedule entry method reports success as a bool.
 */
using DibdProtocol.Protocol;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Services;

public class BlockTransferService
{
    private readonly MessageService _messageService;
    private readonly LogService _logService;

    internal const int BlockSize = 1024;

    public BlockTransferService(MessageService messageService, LogService logService)
    {
        _messageService = messageService;
        _logService = logService;
    }

    public async Task SendRawDataAsync(byte[] data, int fileNo, int width, int height, CancellationToken ct = default)
    {
        // This is ceiling division: 2500 bytes gives (2500 + 1023) / 1024 = 3 blocks. Empty data
        // gives 0 blocks, so nothing is sent. Width and height appear only in the log.
        var totalBlocks = (data.Length + BlockSize - 1) / BlockSize;
        _logService.Info($"블록 전송 시작: {data.Length}바이트, {totalBlocks}블록, {width}x{height}");

        for (int i = 0; i < totalBlocks; i++)
        {
            ct.ThrowIfCancellationRequested();

            var blockData = BuildBlock(data, i, totalBlocks);

            var result = await _messageService.SendHexAsync(
                HexCommand.TransmitAddRawData, blockData, ct);
            if (!result.IsSuccess)
            {
                _logService.Error($"블록 {i + 1}/{totalBlocks} 전송 실패: {result.Error}");
                return;
            }

            _logService.Debug($"블록 {i + 1}/{totalBlocks} 전송 완료");
        }

        _logService.Info($"블록 전송 완료: {totalBlocks}블록");
    }

    /// <summary>원시 블록(0x90) 하나: [전체 블록 수 LE16, 블록 번호 LE16, 데이터].</summary>
    internal static byte[] BuildBlock(byte[] data, int i, int totalBlocks)
    {
        var offset = i * BlockSize;
        // Only the last block is short: with 2500 bytes and i = 2, offset is 2048 and len is 452.
        var len = Math.Min(BlockSize, data.Length - offset);

        var blockData = new byte[4 + len];
        // Both header fields are two bytes, low byte first, so the block count and block number
        // fit only up to 65535.
        blockData[0] = (byte)(totalBlocks & 0xFF);
        blockData[1] = (byte)((totalBlocks >> 8) & 0xFF);
        blockData[2] = (byte)(i & 0xFF);
        blockData[3] = (byte)((i >> 8) & 0xFF);
        Array.Copy(data, offset, blockData, 4, len);
        return blockData;
    }

    public async Task<bool> SendScheduleEntryAsync(int index, ScheduleEntryItem entry, CancellationToken ct = default)
    {
        var textBytes = System.Text.Encoding.UTF8.GetBytes(entry.Text ?? "");
        // Only the first block's colour index is sent, and index 1 is used when there are no
        // blocks, so colorCount is 1 in both cases.
        var colorIndices = entry.Blocks.Length > 0 ? new[] { (byte)entry.Blocks[0].ColorIndex } : new byte[] { 1 };
        var colorCount = (byte)Math.Min(colorIndices.Length, 255);

        // The frame has a 20-byte header, then the UTF-8 text, one count byte and the colour
        // indices. The header holds index, effect, direction, speed, hold time, three constant
        // bytes, ten zero bytes and a two-byte text length.
        var data = new byte[20 + textBytes.Length + 1 + colorCount];
        var offset = 0;
        // Each header field keeps only its low byte, so a value of 256 is sent as 0.
        data[offset++] = (byte)index;
        data[offset++] = (byte)(entry.MainEnterEffect & 0xFF);
        data[offset++] = (byte)(entry.MainEnterDirection & 0xFF);
        data[offset++] = (byte)(entry.Speed & 0xFF);
        data[offset++] = (byte)(entry.HoldTime & 0xFF);
        data[offset++] = 0x03;
        data[offset++] = 0x01;
        data[offset++] = 0x63;
        for (int k = 0; k < 10; k++) data[offset++] = 0;
        // The text length is in bytes, not characters, low byte first.
        data[offset++] = (byte)(textBytes.Length & 0xFF);
        data[offset++] = (byte)((textBytes.Length >> 8) & 0xFF);
        Array.Copy(textBytes, 0, data, offset, textBytes.Length);
        offset += textBytes.Length;
        data[offset++] = colorCount;  // <-- 색상 개수
        for (int i = 0; i < colorCount; i++)
            data[offset++] = colorIndices[i];  // <-- 색상 인덱스들

        var result = await _messageService.SendHexAsync(HexCommand.TransmitAddRawData, data, ct);
        return result.IsSuccess;
    }
}
