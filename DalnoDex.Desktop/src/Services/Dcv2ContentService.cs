using DalnoDex.Desktop.Helpers;
using DibdProtocol.Dcv2;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// DCv2 콘텐츠 화면용 서비스 (MVVM 규칙: 화면 코드는 서비스로만 장치를 다룬다).
/// 쓰기 규칙과 재시도 정책의 단일 지점. 조회(목록)는 캐시를 쓴다.
/// </summary>
public sealed class Dcv2ContentService
{
    private readonly IDcv2Client _client;
    private readonly LogService _log;
    /// <summary>
    /// The retry pause goes through this delegate so it can be replaced without a real wait. The
    /// public constructor always passes Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public Dcv2ContentService(IDcv2Client client, LogService log)
        : this(client, log, Task.Delay)
    {
    }

    internal Dcv2ContentService(IDcv2Client client, LogService log, Func<TimeSpan, CancellationToken, Task> delay)
    {
        _client = client;
        _log = log;
        _delay = delay;
    }

    // 목록 캐시 — 보드별 ETag와 마지막으로 받은 목록.
    private readonly Dictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>프로그램 목록 조회(ETag 캐시, 폴링). <paramref name="host"/>는 연결 시 확정한 주소.</summary>
    public async Task<Result<IReadOnlyList<Dcv2Item>>> GetListAsync(string host, CancellationToken ct = default)
    {
        // On a miss, cached stays null, so ListAsync gets a null ETag and fetches unconditionally.
        // Host keys ignore case, so one board written two ways shares one entry.
        _cache.TryGetValue(host, out var cached);
        var res = await _client.ListAsync(host, cached?.Etag, ct).ConfigureAwait(false);
        if (!res.IsSuccess)
            return Result<IReadOnlyList<Dcv2Item>>.Failure(Describe(res, "콘텐츠 목록을 가져오지 못했습니다"));

        if (res.Value!.NotModified)
        {
            _log.Debug("[콘텐츠] 목록 변경 없음(304) — 캐시 유지");
            // A 304 with no cache entry (for example, the entry was removed meanwhile) yields an
            // empty list rather than a failure.
            return Result<IReadOnlyList<Dcv2Item>>.Success(cached?.Items ?? Array.Empty<Dcv2Item>());
        }

        var result = res.Value.Result!; // NotModified가 아니고 실패도 아니면 본문이 있다
        // An empty ETag can't be sent back as a condition. Dropping the entry forces a full fetch
        // next time instead of keeping a stale one.
        if (result.Etag.Length > 0)
            _cache[host] = new CacheEntry(result.Etag, result.Items);
        else
            _cache.Remove(host); // 일회용 — 다음 폴링은 조건부 조회 없이 새로 받는다

        return Result<IReadOnlyList<Dcv2Item>>.Success(result.Items);
    }

    /// <summary>
    /// self-ID 기반 업로드. 업로드 전 verify로 이미 같은 프로그램이 있으면
    /// 전송 없이 성공(skipped). 업로드는 한 번 재시도한다 — 첫 호출이 보드 정책부터 만들 때만
    /// storage_unresolved/store_switching이 난다(기획서 6.3·9). 최종 실패는 사람이 읽을 문장으로 낸다.
    /// 파일 바이트는 바꾸지 않는다.
    /// </summary>
    public async Task<Result<Dcv2UploadResult>> UploadFileAsync(string host, string filePath, string? mime,
        IProgress<string>? status = null, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return Result<Dcv2UploadResult>.Failure($"파일을 찾을 수 없습니다: {filePath}");

        // The whole file is held in memory. The same array is hashed and later sent, so the verify
        // and the upload describe identical bytes.
        var bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        var name = Path.GetFileNameWithoutExtension(filePath);
        var fileName = Path.GetFileName(filePath);
        // 전체 파일의 sha256 — 같은 파일이 이미 있는지 판별하는 데 쓴다.
        var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

        status?.Report("전광판에 같은 파일이 있는지 확인 중…");
        var verify = await _client.VerifyAsync(host, sha256, bytes.LongLength, ct).ConfigureAwait(false);
        if (verify.IsSuccess)
        {
            var existingId = verify.Value; // nullable 검사를 위해 지역 변수에 받는다
            // A null or empty id from a successful verify means no match, so the upload proceeds.
            if (existingId is { Length: > 0 })
            {
                _log.Info($"[콘텐츠] 동일 파일이 이미 있어 전송 생략 — {fileName}");
                return Result<Dcv2UploadResult>.Success(
                    new Dcv2UploadResult(existingId, sha256, bytes.LongLength, Skipped: true));
            }
        }
        // verify 실패(옛 펌웨어 404 / 통신 오류)는 업로드로 곧장 진행한다 — 확인 생략이지 전송 실패가 아니므로.

        var request = new Dcv2UploadRequest(name, mime, fileName, bytes);
        var res = await _client.UploadAsync(host, request, cancellationToken: ct).ConfigureAwait(false);
        // Only errors the board marks as retriable get a second attempt, and only one. A second
        // failure of any kind falls through to Describe below.
        if (!res.IsSuccess && res.Error is { IsRetriableTransient: true } transient)
        {
            // 보드가 저장방식을 첫 프로그램과 함께 정하는 순간 겹친 호출이 진다 — 보드가 알려 준 시간 뒤 1회 재시도(기획서 6.3·9).
            var wait = transient.RetryDelay;
            var why = transient.IsStorageUnresolved ? "저장 공간 확인 중" : "저장 방식 전환 중";
            var msg = transient.IsStorageUnresolved
                ? $"전광판이 저장 공간을 확인하는 중입니다. {wait.TotalSeconds:0}초 후 다시 시도합니다…"
                : $"전광판이 콘텐츠 저장 방식을 바꾸는 중입니다. {wait.TotalSeconds:0}초 후 다시 시도합니다…";
            _log.Warn($"[콘텐츠] 보드가 {why} — {wait.TotalSeconds:0}초 후 1회 재시도 ({fileName})");
            status?.Report(msg);
            // With the default Task.Delay, cancelling during the wait throws instead of returning
            // a failure Result.
            await _delay(wait, ct).ConfigureAwait(false);
            // The retry reuses the same request object and byte array. The file is not read again.
            res = await _client.UploadAsync(host, request, cancellationToken: ct).ConfigureAwait(false);
        }

        if (!res.IsSuccess)
            return Result<Dcv2UploadResult>.Failure(Describe(res, "콘텐츠를 보내지 못했습니다"));

        // The stored ETag belongs to the list before this upload. Removing it makes the next
        // GetListAsync fetch unconditionally. The skipped path keeps the cache because nothing
        // changed on the board.
        _cache.Remove(host); // 업로드 성공 직후 즉시 재조회하는 패턴
        _log.Info($"[콘텐츠] 전송 완료 — {fileName}");
        return Result<Dcv2UploadResult>.Success(res.Value!);
    }

    /// <summary>삭제.</summary>
    public async Task<Result> DeleteAsync(string host, string id, CancellationToken ct = default)
    {
        var res = await _client.DeleteAsync(host, id, ct).ConfigureAwait(false);
        if (!res.IsSuccess)
            return Result.Failure(Describe(res, "콘텐츠를 삭제하지 못했습니다"));

        _cache.Remove(host); // 삭제 성공 직후 즉시 재조회하는 패턴
        return Result.Success();
    }

    /// <summary>프로그램 하나를 전광판에 즉시 띄운다(보조 신호 — 재생목록이 우선, 펌웨어 11.3).</summary>
    public async Task<Result> PreviewAsync(string host, string id, CancellationToken ct = default)
    {
        var res = await _client.PreviewAsync(host, id, ct).ConfigureAwait(false);
        return res.IsSuccess
            ? Result.Success()
            : Result.Failure(Describe(res, "미리보기를 실행하지 못했습니다"));
    }

    /// <summary>지원 여부를 전송 실패(null — 아직 모름)와 분리해 판별한다.
    /// 404는 경로가 없는 경우(미지원)다.</summary>
    public async Task<bool?> ProbeSupportedAsync(string host, CancellationToken ct = default)
    {
        var r = await _client.GetStatsAsync(host, ct).ConfigureAwait(false);
        if (r.IsSuccess) return true;
        // Transport failure must be checked before the status code. Otherwise an unreachable board
        // would read as unsupported.
        if (r.TransportFailed) return null; // 모름 — 지원 아님으로 몰지 않는다
        // Any answer other than 404 counts as supported, including a non-transport failure with no
        // Error object (null is not 404).
        return r.Error?.StatusCode != 404;
    }

    /// <summary>보드 저장 공간 조회.
    /// 공간 부족은 저장이 실패한 다음에 아는 것이 아니라 여기서 보드의 계산으로 배치 전에 막는다.</summary>
    public async Task<Result<Dcv2Stats>> GetStatsAsync(string host, CancellationToken ct = default)
    {
        var res = await _client.GetStatsAsync(host, ct).ConfigureAwait(false);
        return res.IsSuccess
            ? Result<Dcv2Stats>.Success(res.Value!)
            : Result<Dcv2Stats>.Failure(Describe(res, "저장 공간을 확인하지 못했습니다"));
    }

    /// <summary>
    /// 순서 편성 전체 교체. 아이템은 프로그램 id로 지정한다(알 수 없는 id는 보드가 거부한다).
    /// 보드가 일시적으로 요청을 받을 수 없으면 보드가 알려 준 시간 뒤 1회 재시도한다(§9 — 업로드와 같은 정책).
    /// </summary>
    public async Task<Result<Dcv2ScheduleApplyResult>> SendScheduleAsync(string host,
        IReadOnlyList<Dcv2ScheduleItem> items, CancellationToken ct = default)
    {
        var request = new Dcv2ScheduleRequest(items);
        var res = await _client.PostScheduleAsync(host, request, ct).ConfigureAwait(false);
        // Same single-retry rule as the upload, but no progress report; only the log shows the
        // wait.
        if (!res.IsSuccess && res.Error is { IsRetriableTransient: true } transient)
        {
            var wait = transient.RetryDelay;
            _log.Warn($"[편성] 보드가 저장 방식을 바꾸는 중 — {wait.TotalSeconds:0}초 후 1회 재시도");
            await _delay(wait, ct).ConfigureAwait(false);
            res = await _client.PostScheduleAsync(host, request, ct).ConfigureAwait(false);
        }
        if (!res.IsSuccess)
            return Result<Dcv2ScheduleApplyResult>.Failure(Describe(res, "목록을 전송하지 못했습니다"));
        _log.Info($"[편성] 전송 완료 — {items.Count}개, schedule_id={res.Value!.ScheduleId}");
        return Result<Dcv2ScheduleApplyResult>.Success(res.Value);
    }

    /// <summary>보드의 현재 편성(연결 직후 화면 동기화 — 활성 0건이어도 200).</summary>
    public async Task<Result<Dcv2ScheduleGetResult>> GetScheduleAsync(string host, CancellationToken ct = default)
    {
        var res = await _client.GetScheduleAsync(host, ct).ConfigureAwait(false);
        return res.IsSuccess
            ? Result<Dcv2ScheduleGetResult>.Success(res.Value!)
            : Result<Dcv2ScheduleGetResult>.Failure(Describe(res, "목록을 가져오지 못했습니다"));
    }

    /// <summary>편성 해제(상태만 내림, 파일은 유지 — 보드가 기본 재생으로 돌아간다).</summary>
    public async Task<Result> DeleteScheduleAsync(string host, CancellationToken ct = default)
    {
        var res = await _client.DeleteScheduleAsync(host, ct).ConfigureAwait(false);
        return res.IsSuccess
            ? Result.Success()
            : Result.Failure(Describe(res, "목록을 해제하지 못했습니다"));
    }

    /// <summary>오류 코드를 사람이 읽을 문장으로(화면에 오류 코드 문자열을 드러내지 않는다).</summary>
    private static string Describe<T>(Dcv2Result<T> r, string prefix)
    {
        // Checked first because a transport failure carries no board error code to translate.
        if (r.TransportFailed)
            return $"{prefix}. 전광판과 통신할 수 없습니다 — 전원과 네트워크 연결을 확인하세요.";
        var e = r.Error;
        // With no error object, the prefix alone is shown.
        if (e is null) return prefix;
        var why = e.Code switch
        {
            "unsupported_class" => "이 전광판이 지원하지 않는 형식입니다.",
            "unsupported_jpeg_sampling" => "이 JPEG 저장 방식(색 서브샘플링)은 전광판이 지원하지 않습니다. 그림판 등에서 다시 저장하거나 4:2:0 JPEG으로 변환한 뒤 다시 시도하세요.",
            "payload_too_large" => "파일이 너무 큽니다.",
            "insufficient_storage" or "no_entry_slot" => "전광판 저장 공간이 부족합니다. 기존 콘텐츠를 정리한 뒤 다시 시도하세요.",
            "store_switching" => "전광판이 콘텐츠 저장 방식을 바꾸는 중입니다. 잠시 후 다시 시도하세요.",
            "storage_unresolved" => "전광판이 저장 공간을 확인하는 중입니다. 잠시 후 다시 시도하세요.",
            "content_not_found" => "전광판에서 해당 콘텐츠를 찾을 수 없습니다.",
            "empty_file_part" => "파일 내용이 비어 있습니다.",
            "invalid_manifest_v2" => "목록 데이터 형식이 올바르지 않습니다.",
            _ => $"전광판이 요청을 거부했습니다({e.StatusCode}).",
        };
        return $"{prefix}. {why}";
    }

    private sealed record CacheEntry(string Etag, IReadOnlyList<Dcv2Item> Items);
}
