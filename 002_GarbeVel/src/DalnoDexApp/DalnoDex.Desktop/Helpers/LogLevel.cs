namespace DalnoDex.Desktop.Helpers;

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
