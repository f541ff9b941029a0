/*
 * Immutable record pairing a log message with its severity level.
 */
namespace DalnoDex.Desktop.Helpers;

public record LogEvent(string Message, LogLevel Level);
