using System.Net.Sockets;
using DibdProtocol.Transport;
using DalnoDex.Desktop.Config;

namespace DalnoDex.Desktop.Services.Transfer;

/// <summary>TransferSession 구현</summary>
/// <remarks>
/// <para>TransportRegistry → factory 매핑은 <see cref="ConnectionInfoFactory"/>
///   로 분리. 본 클래스는 transport lifecycle (ConnectAsync/DisconnectAsync) +
///   retry 만 책임.</para>
/// <para>SemaphoreSlim 동시송신 직렬화: transport 자체가 동시 send 비스레드 안전할 수
///   있어 Session 단위로 lock. SendRawAsync 진입 시 wait.</para>
/// </remarks>
internal sealed class TransferSession : ITransferSession, IAsyncDisposable
{
    /// <summary>재시도 상한 = 3회.</summary>
    private const int MaxAttempts = 3;

    /// <summary>재시도 로그의 최대 대기 시간 추정에 쓰이는 TCP 재연결 시도 횟수.</summary>
    private const int TcpReconnectAttempts = 3;

    /// <summary>재연결 시도 사이 간격(ms).</summary>
    private const int TcpReconnectDelayMs = 500;

    private readonly TransportRegistry _registry;
    private readonly SettingService _settingService;
    private readonly LogService _log;
    private readonly TransferSessionService _owner;

    private ITransport? _transport;
    private bool _disposed;
    private bool _sessionBegan;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public TransferSession(TransportRegistry registry, SettingService settingService, LogService log, TransferSessionService owner)
    {
        _registry = registry;
        _settingService = settingService;
        _log = log;
        _owner = owner;
    }

    public async Task BeginAsync(CancellationToken ct = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(TransferSession));
        if (_owner.IsSessionActive) throw new TransferSessionActiveException(
            "다른 전송 작업이 진행 중입니다 — 완료 후 다시 시도하세요.");

        var cfg = _settingService.Current;
        _registry.CurrentType = cfg.ConnectType;
        _transport = _registry.GetCurrent();

        if (_transport.IsConnected)
        {
            // 이전 connect 잔재 정리.
            try { await _transport.DisconnectAsync(); } catch { /* 무시 */ }
        }

        var info = ConnectionInfoFactory.Create(cfg, keepOpenOverride: false);
        await _transport.ConnectAsync(info, ct);
        _sessionBegan = true;
        _owner.NotifySessionBegan();
    }

    public async Task<byte[]> SendRawAsync(
        byte[] packet,
        AckPolicy policy,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(TransferSession));
        if (_transport is null) throw new InvalidOperationException("BeginAsync 먼저 호출하십시오.");

        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    if (policy == AckPolicy.Ignore)
                    {
                        // 비수신/응답무시 — ACK 대기 없이 fire-and-forget.
                        await _transport.SendAsync(packet, ct).ConfigureAwait(false);
                        return [];
                    }

                    var ack = await _transport
                        .SendAndReceiveAsync(packet, timeout, ct)
                        .ConfigureAwait(false);

                    if (policy == AckPolicy.Required && ack.Length == 0)
                        throw new TimeoutException("ACK 응답 시간 초과");

                    return ack;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (IsRetriable(ex) && attempt < MaxAttempts)
                {
                    var backoff = TimeSpan.FromMilliseconds(100 * (1 << (attempt - 1)));
                    // 사용자 진단용 — 예외 메시지에 발생 시점 힌트를 적재. TCP 재연결 안내는
                    // ConnectType 이 TCP 일 때만 부가.
                    _log.Debug($"송신 retry {attempt}/{MaxAttempts}: {ex.Message}"
                        + BuildReconnectHint()
                        + $", nextDelay={backoff.TotalMilliseconds:0}ms");
                    await Task.Delay(backoff, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsRetriable(ex))
                {
                    _log.Debug($"송신 retry {attempt}/{MaxAttempts} 최종 실패: {ex.Message}");
                    throw;
                }
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private static bool IsRetriable(Exception ex) => ex is
        TimeoutException or IOException or SocketException or OperationCanceledException;

    /// <summary>재시도 로그에 부착할 연결 방식 힌트. TCP 일 때만
    /// ResponseLatencyMs × 3 × 재연결 횟수 + 1초 로 추정한 최대 대기 시간(초)을 반환하고,
    /// TCP 아니면 빈 문자열.</summary>
    private string BuildReconnectHint()
    {
        var cfg = _settingService.Current;
        if (cfg.ConnectType != TransportType.Tcp) return "";
        var timeoutCapMs = cfg.ResponseLatencyMs * 3 * TcpReconnectAttempts + 1000;
        var timeoutCapSec = (int)Math.Max(1, Math.Ceiling(timeoutCapMs / 1000.0));
        return $" (TCP 재연결 포함 시 최대 약 {timeoutCapSec}초)";
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_transport is not null)
                await _transport.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn("세션 종료 중 예외: " + ex.Message);
        }
        _sendLock.Dispose();
        if (_sessionBegan) _owner.NotifySessionEnded();
    }
}
