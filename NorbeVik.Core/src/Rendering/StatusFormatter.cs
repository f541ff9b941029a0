/*
 * Turns apply results, render errors and UI events into Status values that pair a severity kind
 * with display text; each factory is a pure function with no shared state.
 */
namespace NorbeVik.Core.Rendering;

using NorbeVik.Core.Models;
using DibdProtocol.Model;

/// <summary>
/// Single source of truth for every status-bar / log line the viewmodel shows.
/// Centralizing this keeps the same triple of severity + short-text + detail
/// shared between tests and the UI, so a rename does not invalidate bindings.
/// </summary>
public static class StatusFormatter
{
    public enum StatusKind
    {
        Idle,
        Ok,
        Warn,
        Err,
    }

    public readonly record struct Status(StatusKind Kind, string Text);

    public static Status Idle(string text = "—") => new(StatusKind.Idle, text);

    public static Status HexParseError(string detail) =>
        new(StatusKind.Err, $"HEX parse: {detail}");

    /// <summary>
    /// Ok maps to "Applied", and UnsupportedOpcode is only a warning; any other status is an error
    /// that appends ParseError only for MalformedPayload, plus Detail in parentheses when it is
    /// non-empty.
    /// </summary>
    public static Status Apply(ApplyResult r) => r.Status switch
    {
        ApplyStatus.Ok => new(StatusKind.Ok, "Applied"),
        ApplyStatus.UnsupportedOpcode => new(StatusKind.Warn, $"{r.Status}" + (string.IsNullOrEmpty(r.Detail) ? "" : $" ({r.Detail})")),
        _ => new(StatusKind.Err, $"{r.Status}" + (r.Status == ApplyStatus.MalformedPayload ? $" {r.ParseError}" : "") + (string.IsNullOrEmpty(r.Detail) ? "" : $" ({r.Detail})"))
    };

    /// <summary>
    /// Only UnsupportedFontGroup is a warning; every other non-None error, InvalidCanvasSize
    /// included, becomes Err with the enum name after "Render: ".
    /// </summary>
    public static Status Render(RenderError err) => err switch
    {
        RenderError.None => new(StatusKind.Ok, "OK"),
        RenderError.UnsupportedFontGroup => new(StatusKind.Warn, $"Render: {err}"),
        RenderError.InvalidCanvasSize => new(StatusKind.Err, $"Render: {err}"),
        _ => new(StatusKind.Err, $"Render: {err}"),
    };

    public static Status RenderSectionWarn(byte sectionId, RenderError error) =>
        new(StatusKind.Warn, $"Section {sectionId}: {error}");

    /// <summary>
    /// byteCount is shown as given with a B suffix, so 1024 gives "OK (1024B)".
    /// </summary>
    public static Status CanvasOk(int byteCount) => new(StatusKind.Ok, $"OK ({byteCount}B)");

    public static Status JsError(string detail) => new(StatusKind.Err, $"Canvas render failed: {detail}");

    public static Status AnimationStarted(int frames) => new(StatusKind.Ok, $"애니메이션 재생 중 ({frames} frames)");

    public static Status AnimationStopped() => new(StatusKind.Idle, "애니메이션 중단 + 정적 전이");
}
