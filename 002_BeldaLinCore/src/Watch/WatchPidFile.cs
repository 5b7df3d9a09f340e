using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Watch;

/// <summary>
/// The running watcher's PID and start time in app data. A PID only counts while that process is
/// still the watcher image with the same start time, so a recycled PID is never taken for it.
/// </summary>
public sealed class WatchPidFile
{
    public const string FileName = "watcher-pid.json";

    private readonly IAppDataStore _store;
    private readonly IProcessStartTimeQuery _startTimes;

    public WatchPidFile(IAppDataStore store, IProcessStartTimeQuery startTimes)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _startTimes = startTimes ?? throw new ArgumentNullException(nameof(startTimes));
    }

    public void Write(int pid) =>
        _store.WriteTextAtomic(FileName, JsonSerializer.Serialize(new Entry(pid, _startTimes.GetStartTimeUtc(pid))));

    /// <summary>The recorded watcher's PID while it runs; null when there is none.</summary>
    public int? ReadLivePid()
    {
        Entry? entry;
        try { entry = JsonSerializer.Deserialize<Entry>(_store.ReadText(FileName) ?? "null"); }
        catch { return null; }
        if (entry is null || _startTimes.GetStartTimeUtc(entry.Pid) is not { } started) return null;
        // A start time recorded at spawn must match to the second.
        if (entry.StartedUtc is { } recorded && Math.Abs((started - recorded).TotalSeconds) > 1) return null;
        return entry.Pid;
    }

    private sealed record Entry(int Pid, DateTime? StartedUtc);
}
