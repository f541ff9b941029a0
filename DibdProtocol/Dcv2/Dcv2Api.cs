namespace DibdProtocol.Dcv2;

/// <summary>
/// The board's DCV2 HTTP contract in one place: paths (relative to <c>http://{host}/</c>) and error codes.
/// The error codes are the board's (the program's messages switch on them); the paths are this library's choice,
/// as nothing in the program names them. JSON is snake_case throughout.
/// </summary>
public static class Dcv2Api
{
    /// <summary>The board's HTTP server listens on port 80 unless the host names a port.</summary>
    public const int DefaultPort = 80;

    /// <summary>GET: list (ETag / If-None-Match); POST: upload (multipart/form-data, parts <c>file</c> and <c>name</c>).</summary>
    public const string Content = "api/v2/content";
    /// <summary>GET <c>?sha256=&amp;size=</c>: <c>{"id": "…" | null}</c> of a stored copy of the same file.</summary>
    public const string Verify = "api/v2/content/verify";
    /// <summary>GET: storage usage; doubles as the support probe (404 = firmware without DCV2).</summary>
    public const string Stats = "api/v2/stats";
    /// <summary>GET / POST (manifest v2) / DELETE: the playback order.</summary>
    public const string Schedule = "api/v2/schedule";

    public const string PreviewSuffix = "/preview";
    public const int ManifestVersion = 2;

    /// <summary>DELETE: one item.</summary>
    public static string ContentItem(string id) => $"{Content}/{Uri.EscapeDataString(id)}";
    /// <summary>POST: show one item for a short while (the playlist wins afterwards).</summary>
    public static string Preview(string id) => ContentItem(id) + PreviewSuffix;

    public const string UnsupportedClass = "unsupported_class";
    public const string UnsupportedJpegSampling = "unsupported_jpeg_sampling";
    public const string PayloadTooLarge = "payload_too_large";
    public const string InsufficientStorage = "insufficient_storage";
    public const string NoEntrySlot = "no_entry_slot";
    public const string StoreSwitching = "store_switching";
    public const string StorageUnresolved = "storage_unresolved";
    public const string ContentNotFound = "content_not_found";
    public const string EmptyFilePart = "empty_file_part";
    public const string InvalidManifestV2 = "invalid_manifest_v2";
}
