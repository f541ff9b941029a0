using System;

namespace DalnoDex.Desktop.Helpers;

/// <summary>장비 연결 상태 변경 알림. MainViewModel이 구독하여 UI에 반영.</summary>
public record ConnectionChangedEvent(bool IsConnected, string? TransportInfo);

/// <summary>설정 변경 알림 (BMP 슬롯, 포트 바인딩 등).</summary>
public record SettingsChangedEvent(string Key, string Value);

/// <summary>로그 이벤트.</summary>
public record LogEntry(DateTime Timestamp, LogLevel Level, string Message)
{
    /// <summary>
    /// Shows the time of day only, 24-hour, with no date, e.g. "[14:05:09]".
    /// </summary>
    public override string ToString() => $"[{Timestamp:HH:mm:ss}] [{Level}] {Message}";
}
