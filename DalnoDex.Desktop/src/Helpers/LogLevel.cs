namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// AppendLogEntry colours Warning and Error with their own brushes; Debug and Info use the
/// secondary text brush, and Temp entries never reach the screen log.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Temp // 화면 로그에 싣지 않는 임시 줄 (MainWindow가 거른다)
}
