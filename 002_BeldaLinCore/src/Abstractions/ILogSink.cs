namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Where the jobs write their log lines.
/// </summary>
public interface ILogSink
{
    /// <summary>One line at a level such as "Info", "Warn" or "Error".</summary>
    void Log(string level, string message);
}
