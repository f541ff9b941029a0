namespace DibdProtocol.Dcv2;

/// <summary>A refusal from the board: HTTP status, its error code and the retry decision taken from it.</summary>
public sealed class Dcv2Error
{
    /// <summary>Wait when a transient refusal names no delay (the board's storage switch takes about 20 s).</summary>
    public static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromSeconds(20);

    public Dcv2Error(int statusCode, string code, TimeSpan? boardDelay = null)
    {
        StatusCode = statusCode;
        Code = code ?? string.Empty;
        IsStorageUnresolved = Code == Dcv2Api.StorageUnresolved;
        IsRetriableTransient = IsStorageUnresolved || Code == Dcv2Api.StoreSwitching;
        RetryDelay = boardDelay ?? (IsRetriableTransient ? DefaultRetryDelay : TimeSpan.Zero);
    }

    public int StatusCode { get; }
    /// <summary>The board's error code; empty when the body named none (e.g. 404 of an old firmware).</summary>
    public string Code { get; }
    /// <summary>The board is busy setting up its store: one retry after <see cref="RetryDelay"/> may succeed.</summary>
    public bool IsRetriableTransient { get; }
    /// <summary>True for <c>storage_unresolved</c> (checking storage), false for <c>store_switching</c>.</summary>
    public bool IsStorageUnresolved { get; }
    public TimeSpan RetryDelay { get; }

    public override string ToString() => Code.Length > 0 ? $"{StatusCode} {Code}" : StatusCode.ToString();
}
