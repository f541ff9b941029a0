using DalnoDex.Desktop.Config;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services.Transfer;
using DibdProtocol.Model;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 통신 연결/해제/전환 서비스.
/// TransportRegistry 사용, ConnectType 단일 출처(AppSettings.ConnectType).
///   SB10(v3) 시절의 useNet/useMqtt/useEth/useBle bool 플래그 폐기.
/// </summary>
public class ConnectionService
{
    private readonly TransportRegistry _registry;
    private readonly LogService _log;
    private readonly EventBus _eventBus;
    private readonly TransferSessionService? _sessionService;

    /// <summary>
    /// The detected values, warm-up flag, cooldown and both signatures are only touched under
    /// _versionLock, so readers never see a half-reset cache.
    /// </summary>
    private DibdProtocol.Model.FirmwareVersion? _detectedVersion;
    /// <summary>FF10로 감지된 보드 모델. 감지되지 않았으면 null.</summary>
    private DibdProtocol.Model.BoardModel? _detectedBoardModel;
    private string? _detectedColorToken;
    private readonly object _versionLock = new();

    /// <summary>한 번이라도 웜업 프로브(ECHO/FF10)를 시도했는지 여부 — 연결당 프로브 폭주 방지</summary>
    private bool _firmwareWarmupAttempted;

    /// <summary>마지막으로 SyncTarget에 진입한 시그니처 — 목표가 바뀌기 전이라면 캐시 리셋을 생략하기 위함</summary>
    private string? _lastTargetSignature;

    /// <summary>연결 시 실제로 적용된 엔드포인트 시그니처</summary>
    private string? _appliedTargetSignature;

    /// <summary>프로브 실패 시 재시도 쿨다운 종료 시각(UTC).</summary>
    private DateTime? _probeCooldownUntilUtc;

    /// <summary>
    /// Clock used for the probe cooldown. Callers may supply their own; the default is
    /// DateTime.UtcNow.
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    /// <summary>프로브 실패 후 다음 시도까지 대기(ms). 연결당 한 번 시도하던 기존 가드의 대체.</summary>
    public const int ProbeFailureCooldownMs = 15_000;

    public ConnectionService(
        TransportRegistry registry, LogService log, EventBus eventBus,
        TransferSessionService? sessionService = null,
        Func<DateTime>? utcNowProvider = null)
    {
        _registry = registry;
        _log = log;
        _eventBus = eventBus;
        _sessionService = sessionService;
        _utcNow = utcNowProvider ?? (() => DateTime.UtcNow);
    }

    /// <summary>현재 감지된 펌웨어 버전 (FF10 프로브 결과)</summary>
    public DibdProtocol.Model.FirmwareVersion? DetectedFirmwareVersion
    {
        get { lock (_versionLock) return _detectedVersion; }
    }

    /// <summary>현재 감지된 보드 모델 (FirmwareVersion보다 상위 식별자)</summary>
    public DibdProtocol.Model.BoardModel? DetectedBoardModel
    {
        get { lock (_versionLock) return _detectedBoardModel; }
    }

    /// <summary>버전+비표시 블록에서 얻은 보드 색 표시 토큰(08B 등)</summary>
    public string? DetectedBoardColorToken
    {
        get { lock (_versionLock) return _detectedColorToken; }
    }

    /// <summary>버전 블록에서 확정한 색 토큰을 연결 캐시에도 기록합니다.</summary>
    public void SetDetectedBoardColorToken(string? token)
    {
        lock (_versionLock)
        {
            // An empty string is stored as null, so readers see either null or a non-empty token.
            _detectedColorToken = string.IsNullOrEmpty(token) ? null : token;
        }
        if (!string.IsNullOrEmpty(token))
        {
            _log.Debug($"보드 색 토큰 캐시 갱신: {token}");
        }
    }

    /// <summary>현재 연결에서 펌웨어 웜업 프로브(한 번이라도 시도됨)가 수행되었는가</summary>
    public bool FirmwareWarmupAttempted
    {
        get { lock (_versionLock) return _firmwareWarmupAttempted; }
    }

    /// <summary>연결 직후 웜업 프로브가 시도되었음을 표시 (성공/실패 무관 1회)</summary>
    public void MarkFirmwareWarmupAttempted()
    {
        lock (_versionLock) _firmwareWarmupAttempted = true;
    }

    /// <summary>
    /// 지금 웜업 프로브를 시도해도 되는가.
    /// 캐시가 비어 있고, 아직 시도하지 않았거나 쿨다운이 지났을 때 true.
    /// </summary>
    public bool ShouldAttemptWarmupProbe
    {
        get
        {
            lock (_versionLock)
            {
                // A cached version means no probe is needed. After an attempt, a retry is allowed
                // only once the cooldown from a recorded failure has passed. An attempt with no
                // recorded failure stays blocked. A failure recorded at time t allows a retry from
                // t + 15 s.
                if (_detectedVersion != null) return false;
                if (!_firmwareWarmupAttempted) return true;
                return _probeCooldownUntilUtc is { } until && _utcNow() >= until;
            }
        }
    }

    /// <summary>프로브 실패 쿨다운 중이면 true — UI 표시용</summary>
    public bool IsProbeCooldownActive
    {
        get
        {
            lock (_versionLock)
                return _probeCooldownUntilUtc is { } until && _utcNow() < until;
        }
    }

    /// <summary>프로브 실패 기록 — 쿨다운 시작</summary>
    public void RecordProbeFailure()
    {
        lock (_versionLock)
        {
            _probeCooldownUntilUtc = _utcNow().AddMilliseconds(ProbeFailureCooldownMs);
        }
    }

    /// <summary>프로브 성공 시 쿨다운 해제</summary>
    public void ClearProbeCooldown()
    {
        lock (_versionLock)
        {
            _probeCooldownUntilUtc = null;
        }
    }

    /// <summary>감지된 버전을 캐시에 저장 (FF10 프로브 결과를 다른 작업에서 재사용)</summary>
    public void SetDetectedFirmwareVersion(DibdProtocol.Model.FirmwareVersion? version)
    {
        lock (_versionLock)
        {
            _detectedVersion = version;
            // Clearing the flag makes ShouldAttemptWarmupProbe true again at once, even while a
            // failure cooldown is still pending.
            if (version == null) _firmwareWarmupAttempted = false; // 감지 실패 시 다시 시도 가능
        }
        if (version != null)
            _log.Debug($"펌웨어 버전 캐시 갱신: {version}");
    }

    public void SetDetectedBoardModel(DibdProtocol.Model.BoardModel? model)
    {
        lock (_versionLock)
        {
            _detectedBoardModel = model;
            if (model == null) _firmwareWarmupAttempted = false;
        }
        if (model != null)
            _log.Debug($"보드 모델 캐시 갱신: {model}");
    }

    /// <summary>캐시된 버전 무효화 (연결 해제/재연결 시)</summary>
    public void InvalidateFirmwareVersionCache()
    {
        lock (_versionLock)
        {
            InvalidateFirmwareVersionCacheNoLock();
        }
    }

    /// <summary>호출자가 _versionLock을 이미 보유한 상태에서 호출해야 합니다.</summary>
    private void InvalidateFirmwareVersionCacheNoLock()
    {
        // All per-connection detection state is reset together, including the colour token and the
        // cooldown, so a new target may probe immediately.
        if (_detectedVersion != null)
            _log.Debug($"펌웨어 버전 캐시 무효화 (이전: {_detectedVersion})");
        if (_detectedBoardModel != null)
            _log.Debug($"보드 모델 캐시 무효화 (이전: {_detectedBoardModel})");
        _detectedVersion = null;
        _detectedBoardModel = null;
        _detectedColorToken = null;
        _firmwareWarmupAttempted = false;
        _probeCooldownUntilUtc = null;
    }

    /// <summary>
    /// 현재 적용된 연결 엔드포인트 시그니처.
    /// 연결 성공 시점에 기록되며, 연결 해제/통신 방식 전환 시 초기화된다.
    /// </summary>
    public string? AppliedTargetSignature
    {
        get { lock (_versionLock) return _appliedTargetSignature; }
    }

    /// <summary>실제로 적용된 목표를 기록(캐시 리셋 없이).</summary>
    public void MarkTargetApplied(string signature)
    {
        lock (_versionLock) _appliedTargetSignature = signature;
    }

    /// <summary>사용자가 새 전송 목표를 선택했을 때 호출 — 시그니처가 바뀌면 펌웨어 캐시를 무효화</summary>
    public void SyncTarget(string signature)
    {
        lock (_versionLock)
        {
            // The same target again keeps the cache. The first call, when the previous signature
            // is null, still invalidates but logs nothing.
            if (string.Equals(_lastTargetSignature, signature, StringComparison.Ordinal))
                return;

            if (_lastTargetSignature != null)
                _log.Debug($"전송 타깃 변경 감지 ({RedactSignatureForLog(_lastTargetSignature)} → {RedactSignatureForLog(signature)}) — 펌웨어 캐시 무효화");
            InvalidateFirmwareVersionCacheNoLock();
            _lastTargetSignature = signature;
        }
    }

    /// <summary>
    /// 전송 목표 시그니처 — (엔드포인트, RS485, 주소)를 구분해 식별한다.
    /// AppSettings.ConnectType 단일 출처 기반.
    /// </summary>
    public static string BuildTargetSignature(AppSettings s)
    {
        // RS485를 설정했다가 끄면 주소 필드 잔재가 시그니처에 남지 않도록 비활성 시 주소를 제외한다.
        int rs485Addr = s.IsRs485 ? s.Rs485AddrNum : 0;
        // Example: Serial on COM3 at 115200 with RS485 address 7 gives
        // "Serial|COM3|115200|True|7". With RS485 off, the tail is always "|False|0".
        return $"{BuildEndpointSignature(s)}|{s.IsRs485}|{rs485Addr}";
    }

    /// <summary>
    /// 연결 엔드포인트만 식별하는 시그니처(타입 + 포트/속도 또는 주소/IP·포트) — RS485·주소 제외.
    /// </summary>
    public static string BuildEndpointSignature(AppSettings s)
    {
        var type = s.ConnectType;
        string endpoint = type switch
        {
            TransportType.Serial => $"{s.OpenPortName}|{s.SerialBaudRate}",
            TransportType.Tcp => $"{s.TcpIp}|{s.TcpPort}",
            TransportType.Server => $"{s.ServerTcpPort}",
            TransportType.UDP => $"{s.UdpIp}|{s.UdpPort}",
            TransportType.MQTT => $"{s.MqttBroker}|{s.MqttPort}|{s.MqttUsername}|{s.MqttPassword}",
            TransportType.BLE => $"{s.BlePortName}|{s.SerialBaudRate}",
            _ => string.Empty
        };

        // Unlisted transport types yield just "{type}|". BLE reuses SerialBaudRate.
        return $"{type}|{endpoint}";
    }

    /// <summary>로그용 시그니처 식별자 — MQTT 브로커 사용자/password를 포함한 원문 시그니처를 로그에 남기지 않는다.</summary>
    public static string RedactSignatureForLog(string signature)
    {
        // 시그니처 포맷: "{type}|{endpoint}|{rs485}|{addr}". 타입 + 안정적 해시만 남긴다.
        var heading = signature.Split('|', 2)[0];
        uint hash = unchecked((uint)StringComparer.Ordinal.GetHashCode(signature));
        // Only the text before the first '|' (the transport type) stays readable. For example, an
        // MQTT signature logs as "MQTT#" followed by eight hex digits.
        return $"{heading}#{hash:x8}";
    }

    /// <summary>연결 (새 통신 방식 자동 적용)</summary>
    public async Task<Helpers.Result> ConnectAsync(AppSettings settings, CancellationToken ct = default)
    {
        try
        {
            // An active transfer session blocks reconnecting. Here the exception is caught below
            // and returned as a Failure result, whereas SwitchTransportAsync lets it propagate.
            if (_sessionService?.IsSessionActive == true)
                throw new TransferSessionActiveException("전송 작업 진행 중입니다 — 완료 후 다시 시도하세요.");

            var transport = _registry.GetCurrent();
            // The current transport is closed, then reopened with the new settings after a 300 ms
            // pause. Cancelling ct during the pause ends in a Failure result.
            if (transport.IsConnected)
                await transport.DisconnectAsync();

            // 1) 통신 방식 적용
            var info = ConnectionInfoFactory.Create(settings);

            // 2) 포트 닫힘 대기
            await Task.Delay(300, ct).ConfigureAwait(false);

            // 3) 연결
            await transport.ConnectAsync(info, ct);
            // This records only the endpoint signature, without RS485 or address, so
            // AppliedTargetSignature must be compared with BuildEndpointSignature and not
            // BuildTargetSignature. It is reached only after transport.ConnectAsync returns
            // without throwing.
            MarkTargetApplied(BuildEndpointSignature(settings));

            // Serial without KeepOpen does not hold the port open, so success here only means the
            // settings were applied.
            var message = (settings.ConnectType == TransportType.Serial && !settings.KeepOpen)
                ? "Serial 설정 적용 — 응답 확인 중(포트는 명령 전송 시 열림)"
                : $"{settings.ConnectType} 연결 성공";
            _log.Info(message);
            return Helpers.Result.Success();
        }
        catch (Exception ex)
        {
            _log.Error($"연결 실패: {ex.Message}");
            _eventBus.Publish(new Helpers.ConnectionChangedEvent(false, ex.Message));
            return Helpers.Result.Failure(ex.Message);
        }
    }

    /// <summary>연결 해제</summary>
    public async Task DisconnectAsync()
    {
        try
        {
            var transport = _registry.GetCurrent();
            if (transport.IsConnected)
                await transport.DisconnectAsync();
            // This is reached only if the transport disconnect did not throw. On an exception, the
            // cache, the applied signature and the event are all left unchanged.
            InvalidateFirmwareVersionCache();
            lock (_versionLock) _appliedTargetSignature = null;  // 연결이 없어지면 '현재 적용 목표' 개념도 초기화
            _log.Info("연결 해제");
            _eventBus.Publish(new Helpers.ConnectionChangedEvent(false, ""));
        }
        catch (Exception ex) { _log.Error($"연결 해제 실패: {ex.Message}"); }
    }

    /// <summary>통신 방식 전환 (새 방식으로 전환 후 이전 방식의 연결을 정리)</summary>
    public async Task SwitchTransportAsync(TransportType type)
    {
        if (_sessionService?.IsSessionActive == true)
            throw new TransferSessionActiveException("전송 작업 진행 중입니다 — 완료 후 다시 시도하세요.");

        var previousType = _registry.CurrentType;
        bool isTypeChange = previousType != type;

        // 타입이 바뀌기 직전에 이전 타입의 transport를 캡처해 두었다가,
        // 전환 후 정리한다(정리 실패가 SwitchTransportAsync 전체를 죽이지 않도록 분리).
        ITransport? previousTransport = null;
        // The old transport is captured before CurrentType changes, because afterwards GetCurrent
        // returns the new one. Switching to the same type skips the disconnect but still
        // invalidates the cache.
        if (isTypeChange && _registry.IsRegistered(previousType))
            previousTransport = _registry.Get(previousType);

        _registry.CurrentType = type;
        InvalidateFirmwareVersionCache();
        lock (_versionLock) _appliedTargetSignature = null;  // 타입 전환 → 새 엔드포인트는 아직 적용되지 않았다
        _log.Info($"통신 방식 변경: {type}");

        // The old connection is closed after the switch. A failure is only logged, so the switch
        // itself still succeeds.
        if (previousTransport != null && previousTransport.IsConnected)
        {
            try
            {
                await previousTransport.DisconnectAsync().ConfigureAwait(false);
                _log.Debug($"이전 통신 방식({previousType}) 연결 해제 완료");
            }
            catch (Exception ex)
            {
                _log.Debug($"이전 통신 방식({previousType}) 연결 해제 실패(무시): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// IsRegistered is checked first so GetCurrent is never called for a type with no transport.
    /// </summary>
    public bool IsConnected => _registry.IsRegistered(_registry.CurrentType)
        && _registry.GetCurrent().IsConnected;

    /// <summary>현재 Transport 반환 (전송 서비스에서 사용)</summary>
    public ITransport GetCurrentTransport() => _registry.GetCurrent();
}
