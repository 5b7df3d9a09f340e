using System.Collections.ObjectModel;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Platform;

namespace BeldaLin.App.ViewModels;

/// <summary>
/// Log sink of the running program: each line goes to the log file and to the action log shown in
/// the window (on the UI thread, the newest 500 kept).
/// </summary>
public sealed class ActionLogAdapter : ILogSink
{
    private readonly ObservableCollection<LogEntry> _entries;
    private readonly RealLogSink _file;

    public ActionLogAdapter(ObservableCollection<LogEntry> entries, RealLogSink file)
    {
        _entries = entries;
        _file = file;
    }

    public void Log(string level, string message)
    {
        _file.Log(level, message);
        var entry = new LogEntry { Time = DateTime.Now.ToString("HH:mm:ss"), Level = level, Message = message };
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            Add(entry);
        }
        else
        {
            dispatcher.BeginInvoke(() => Add(entry));
        }
    }

    private void Add(LogEntry entry)
    {
        _entries.Add(entry);
        while (_entries.Count > 500) _entries.RemoveAt(0);
    }
}
