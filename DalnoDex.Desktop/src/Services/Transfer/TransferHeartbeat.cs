/*
 * Waits on a long-running task while ticking once a second, logging progress and honouring
 * cancellation, and builds the Korean status text for block transfers. Each tick races the
 * operation against a fresh one-second delay bound to the token. If the operation wins, its result
 * or exception is passed on. Otherwise the wait either throws on cancellation or counts a second
 * and logs at second 1 and every fifth second after it. Cancellation ends only this wait;
 * operationTask itself is not cancelled here.
 */
namespace DalnoDex.Desktop.Services.Transfer;

using System;
using System.Threading;
using System.Threading.Tasks;
using DibdProtocol.Transport;

/// <summary>
/// 느린 펌웨어 작업과 블록 전송을 기다리는 동안 경과 상태를 기록하는 도우미.
/// 대기 자체에는 시간 제한이 없고, 사용자 취소와 작업 자체의 오류만 관찰한다.
/// </summary>
internal static class TransferHeartbeat
{
    /// <summary>
    /// 작업 완료를 기다리며 1초마다 경과 시간을 센다.
    /// 1초째와 이후 5초마다 <paramref name="messageFactory"/>가 만든 문구를 기록하고,
    /// 취소가 요청되면 <see cref="OperationCanceledException"/>을 던진다.
    /// </summary>
    public static async Task<T> AwaitWithLogAsync<T>(
        Func<Task<T>> operation,
        Action<string>? logStatus,
        Func<int, string> messageFactory,
        CancellationToken ct)
    {
        // Started once, before the loop, so the operation runs while the delays tick.
        var operationTask = operation();

        int elapsedSeconds = 0;
        while (true)
        {
            var delayTask = Task.Delay(TimeSpan.FromSeconds(1), ct);
            var completed = await Task.WhenAny(operationTask, delayTask).ConfigureAwait(false);

            if (completed == operationTask)
            {
                return await operationTask.ConfigureAwait(false);
            }

            // A delay cancelled by ct completes, so WhenAny returns it and this line throws.
            ct.ThrowIfCancellationRequested();

            elapsedSeconds++;
            // Logs at seconds 1, 5, 10, 15 and so on.
            if (elapsedSeconds == 1 || elapsedSeconds % 5 == 0)
            {
                logStatus?.Invoke(messageFactory(elapsedSeconds));
            }
        }
    }

    /// <summary>
    /// Same loop as the generic overload, for operations with no result.
    /// </summary>
    public static async Task AwaitWithLogAsync(
        Func<Task> operation,
        Action<string>? logStatus,
        Func<int, string> messageFactory,
        CancellationToken ct)
    {
        var operationTask = operation();

        int elapsedSeconds = 0;
        while (true)
        {
            var delayTask = Task.Delay(TimeSpan.FromSeconds(1), ct);
            var completed = await Task.WhenAny(operationTask, delayTask).ConfigureAwait(false);

            if (completed == operationTask)
            {
                await operationTask.ConfigureAwait(false);
                return;
            }

            ct.ThrowIfCancellationRequested();

            elapsedSeconds++;
            if (elapsedSeconds == 1 || elapsedSeconds % 5 == 0)
            {
                logStatus?.Invoke(messageFactory(elapsedSeconds));
            }
        }
    }

    public static string BuildBlockWaitMessage(
        string label,
        TransportType connectType,
        int blockNumber,
        int totalBlocks,
        int elapsedSeconds,
        int? retryNumber = null,
        int? maxRetries = null)
    {
        string retryText = retryNumber.HasValue && maxRetries.HasValue
            ? $", 재시도 {retryNumber.Value}/{maxRetries.Value}"
            : "";
        // retryNumber alone chooses the retry wording; the ", 재시도 n/m" suffix needs both values.
        // For TCP, block 3 of 10, retry 2 of 3 and 5 seconds, the result is "TCP 재연결 시도 중 — FW 블록
        // 3/10, 재시도 2/3, 5초 경과 (LAN 연결 확인)" when the label is "FW".
        string actionText = retryNumber.HasValue
            ? connectType == TransportType.TCP ? "TCP 재연결 시도 중" : "응답 재시도 중"
            : "전송 확인 중";

        string message = $"{actionText} — {label} 블록 {blockNumber}/{totalBlocks}{retryText}";
        // Zero or negative elapsed time leaves out the elapsed and connection hints.
        if (elapsedSeconds <= 0)
        {
            return message;
        }

        message += $", {elapsedSeconds}초 경과";
        if (elapsedSeconds >= 5)
        {
            message += connectType switch
            {
                TransportType.TCP => " (LAN 연결 확인)",
                TransportType.COM => " (시리얼 연결 확인)",
                _ => " (연결 상태 확인)",
            };
        }

        return message;
    }

    public static string BuildBlockFailureMessage(
        string label,
        TransportType connectType,
        int blockNumber,
        int totalBlocks,
        int attempts)
    {
        // Only TCP gets the reconnect wording; every other transport reads as a response retry.
        string response = connectType == TransportType.TCP ? "TCP 재연결" : "응답 재시도";
        return $"{label} 블록 {blockNumber}/{totalBlocks} 전송 실패 — {response} {attempts}회 실패";
    }
}
