using System.Globalization;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// ILogSink that appends each line, with its local time and level, to <c>log.txt</c> in the
/// program's folder. A line that can't be written is dropped: logging never fails the job that
/// logs.
/// </summary>
public sealed class RealLogSink : ILogSink
{
    private readonly string _path;
    private readonly object _gate = new();

    /// <summary>A null or blank folder means <see cref="RealAppDataStore.DefaultFolder"/>.</summary>
    public RealLogSink(string? folder = null)
    {
        var dir = string.IsNullOrWhiteSpace(folder) ? RealAppDataStore.DefaultFolder() : folder;
        _path = Path.Combine(dir, "log.txt");
    }

    public void Log(string level, string message)
    {
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} [{level}] {message}{Environment.NewLine}";
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Shared, so the headless restore and the running program can both append.
                using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream);
                writer.Write(line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
