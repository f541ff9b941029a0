namespace DibdProtocol.Dcv2;

/// <summary>
/// The board's DCV2 content store over HTTP. <c>host</c> is the board address (<c>ip</c> or <c>ip:port</c>).
/// No method throws for a failed transfer or a refusal: each returns a failed <see cref="Dcv2Result{T}"/>.
/// Only cancelling the caller's token ends a call with <see cref="OperationCanceledException"/>.
/// </summary>
public interface IDcv2Client
{
    /// <summary>The content list; with <paramref name="etag"/> the board may answer "not modified".</summary>
    Task<Dcv2Result<Dcv2ConditionalResult<Dcv2ListResult>>> ListAsync(string host, string? etag, CancellationToken ct = default);

    /// <summary>Id of a stored copy with this SHA-256 (lower-case hex) and size, or null / empty when there is none.</summary>
    Task<Dcv2Result<string?>> VerifyAsync(string host, string sha256Hex, long size, CancellationToken ct = default);

    /// <summary>Stores one file; <paramref name="progress"/> gets the bytes of the file sent so far.</summary>
    Task<Dcv2Result<Dcv2UploadResult>> UploadAsync(string host, Dcv2UploadRequest request,
        IProgress<long>? progress = null, CancellationToken cancellationToken = default);

    Task<Dcv2Result<bool>> DeleteAsync(string host, string id, CancellationToken ct = default);

    /// <summary>Shows one item on the sign for a short while.</summary>
    Task<Dcv2Result<bool>> PreviewAsync(string host, string id, CancellationToken ct = default);

    /// <summary>Storage of the board; a 404 refusal means the firmware has no DCV2.</summary>
    Task<Dcv2Result<Dcv2Stats>> GetStatsAsync(string host, CancellationToken ct = default);

    /// <summary>Replaces the whole playback order.</summary>
    Task<Dcv2Result<Dcv2ScheduleApplyResult>> PostScheduleAsync(string host, Dcv2ScheduleRequest request, CancellationToken ct = default);

    Task<Dcv2Result<Dcv2ScheduleGetResult>> GetScheduleAsync(string host, CancellationToken ct = default);

    /// <summary>Clears the playback order (files stay; the board returns to its default playback).</summary>
    Task<Dcv2Result<bool>> DeleteScheduleAsync(string host, CancellationToken ct = default);
}
