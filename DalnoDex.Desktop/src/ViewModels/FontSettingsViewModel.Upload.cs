using System.Buffers.Binary;
using System.Net.Sockets;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.Services.Transfer;
using DibdProtocol.Font;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.ViewModels;

/// <summary>폰트 전송: 추출한 슬롯 데이터를 전송 세션 하나로 보드에 올린다.</summary>
public partial class FontSettingsViewModel
{
    /// <summary>
    /// 폰트 이미지 = 그룹 표(4그룹 × [사용 1B + 슬롯 3개 × (있음 1B, 종류 1B, 폭 1B, 높이 1B, 길이 4B LE)]) + 있는 슬롯의
    /// 데이터(그룹·슬롯 순). 보드가 무엇을 어디에 쓸지 표에서 읽는다. 프로그램 안에 이 형식을 정한 곳이 없어 고른 가장 단순한 배치.
    /// </summary>
    internal static byte[] BuildFontImage(IReadOnlyList<FontGroupSpec> specs,
        List<(int groupNum, int slotIdx, byte[] data)> fonts)
    {
        // Each slot entry is 8 bytes (present, type, width, height, 4-byte length), so a group
        // entry is 1 + 3 × 8 = 25 bytes. With four groups the table is 100 bytes, and slot data
        // starts right after it.
        const int slotEntry = 8, groupEntry = 1 + 3 * slotEntry;
        var table = new byte[specs.Count * groupEntry];
        var body = new List<byte>();
        for (int g = 0; g < specs.Count; g++)
        {
            int at = g * groupEntry;
            table[at] = (byte)(specs[g].Enabled ? 1 : 0);
            FontSlotSpec?[] slots = [specs[g].Eng, specs[g].Kor, specs[g].User];
            for (int s = 0; s < slots.Length; s++)
            {
                if (slots[s] is not { } spec) continue;
                int e = at + 1 + s * slotEntry;
                table[e] = 1;
                // Type, width and height get one byte each in the entry, and the length gets four
                // bytes, little-endian.
                table[e + 1] = (byte)spec.TypeIndex;
                table[e + 2] = (byte)spec.Width;
                table[e + 3] = (byte)spec.Height;
                BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(e + 4, 4), spec.DataLength);
                // Data is appended in the same group-then-slot order as the table, so each slot's
                // offset is the sum of the lengths before it. First throws if a present slot has
                // no matching font, which cannot happen here because BuildGroupSpecs only makes a
                // spec when slot data exists.
                body.AddRange(fonts.First(f => f.groupNum == g + 1 && f.slotIdx == s).data);
            }
        }
        return [.. table, .. body];
    }

    private async Task<bool> UploadFontOverSessionAsync(
        List<(int groupNum, int slotIdx, byte[] data)> fonts,
        Action<double, string> report, CancellationToken ct, string fontSizeText)
    {
        var cfg = _settingService.Current;
        // Only RS-485 carries a board address. Other links always send address 0x00.
        byte address = cfg.IsRs485 ? (byte)cfg.Rs485AddrNum : (byte)0x00;
        // The per-block timeout never drops below 1 second, even if the configured latency is
        // lower.
        var timeout = TimeSpan.FromMilliseconds(Math.Max(1000, cfg.ResponseLatencyMs));
        byte[] image = BuildFontImage(BuildGroupSpecs(fonts), fonts);
        // This is ceiling division. For example, a 2,500-byte image with 1,024-byte blocks needs 3
        // blocks.
        int totalBlocks = (image.Length + BlockTransferService.BlockSize - 1) / BlockTransferService.BlockSize;
        _logService.Info($"폰트 전송 시작: {fonts.Count}개 슬롯, {image.Length:N0}B, {totalBlocks}블록");

        try
        {
            // One session covers every block. The await using ends it on every exit path, whether
            // the transfer completes, is cancelled or fails.
            await using var session = _sessionService.CreateSession();
            await session.BeginAsync(ct);
            for (int i = 0; i < totalBlocks; i++)
            {
                // Cancellation is checked between blocks, so a block already in flight is allowed
                // to finish or fail first.
                ct.ThrowIfCancellationRequested();
                byte[] packet = PacketBuilder.BuildHex(address, HexCommand.TransmitAddRawData, BlockTransferService.BuildBlock(image, i, totalBlocks));
                await SendFontBlockAsync(session, packet, timeout, i, totalBlocks, report, cfg.ConnectType, cfg.ResponseLatencyMs, ct);
                report((i + 1) / (double)totalBlocks, $"폰트 전송 {i + 1}/{totalBlocks} ({fontSizeText})");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This path is only taken when our own token was cancelled. An
            // OperationCanceledException from anywhere else goes to the general failure path
            // instead.
            _logService.Warn("폰트 전송 취소됨");
            report(0, "폰트 전송 취소됨");
            return false;
        }
        catch (Exception ex)
        {
            _logService.Error($"폰트 전송 실패: {ex.Message}");
            report(0, $"폰트 전송 실패: {ex.Message}");
            return false;
        }

        _logService.Info($"폰트 전송 완료: {totalBlocks}블록");
        report(1, $"폰트 전송 완료 ({fontSizeText})");
        return true;
    }

    /// <summary>블록 하나 — 시간 초과·IO·소켓 오류는 지연(지터) 후 다시(최대 3회), 보드의 거부(0x5B status≠0)는 곧바로 실패.</summary>
    private async Task SendFontBlockAsync(ITransferSession session, byte[] packet, TimeSpan timeout, int index, int total,
        Action<double, string> report, DibdProtocol.Transport.TransportType connectType, int latencyMs, CancellationToken ct)
    {
        // A retry is allowed only while attempt < delays − 1. With three delays that means at most
        // 3 sends in total, and the third transient failure propagates to the caller.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                byte[] reply = await session.SendRawAsync(packet, AckPolicy.Required, timeout, ct);
                var parsed = PacketParser.ParseHex(reply) ?? throw new IOException("응답을 해석할 수 없습니다");
                // A StatusResponse with a non-zero first byte means the board refused the block.
                // InvalidOperationException is not in the retry filter, so the transfer fails at
                // once. Any other parsable reply counts as accepted.
                if (parsed.Cmd == HexCommand.StatusResponse && parsed.Data.Length >= 1 && parsed.Data[0] != 0x00)
                    throw new InvalidOperationException($"보드가 블록 {index + 1}/{total}을 거부했습니다(0x{parsed.Data[0]:X2})");
                return;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or SocketException
                                       && attempt < FontChunkRetryDelaysMs.Length - 1)
            {
                _logService.Warn($"폰트 블록 {index + 1}/{total} 재시도 {attempt + 1}: {ex.Message}");
                report(index / (double)total,
                    $"폰트 블록 {index + 1}/{total} 재시도 {attempt + 1}/{FontChunkRetryDelaysMs.Length - 1}"
                    + BuildRecoveryStatusSuffix(connectType, latencyMs));
                // The backoff delay observes ct, so cancelling during a wait ends the transfer.
                await Task.Delay(FontChunkRetryDelayWithJitter(attempt), ct);
            }
        }
    }
}
