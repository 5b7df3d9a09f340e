/*
 * Holds one log line's time, level and message as plain strings.
 */
namespace BeldaLin.App.ViewModels;

public class LogEntry
{
    public string Time { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
