/*
 * Defines the severity levels for log messages, from least to most severe.
 */
namespace ESP32P4Upgrader
{
    /// <summary>
    /// 日志级别枚举
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
