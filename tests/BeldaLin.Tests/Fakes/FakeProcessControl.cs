/*
 * Holds each simulated process as a Proc in Procs, keyed by PID; tests seed processes with Add and
 * inspect them afterwards. Every changing method runs through Do, which logs to Calls and then
 * applies the change only when Is finds the process alive and matching any start time and path
 * given. Reads call Is without those checks, and each one signals a miss with a default value: a
 * default start time, a zero mask or an empty priority.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;
using BeldaLin.Core.Platform;

namespace BeldaLin.Tests.Fakes;

/// <summary>Processes in memory with their affinity, priority and suspended state; every change is logged in Calls.</summary>
public sealed class FakeProcessControl : IProcessControl
{
    public sealed class Proc
    {
        public required RunningProcess Row { get; init; }
        public bool Alive { get; set; } = true;
        public bool Suspended { get; set; }
        public long Affinity { get; set; } = 0xFF;
        public string Priority { get; set; } = "Normal";
        public bool EcoQoS { get; set; }
    }

    public Dictionary<int, Proc> Procs { get; } = new();
    public List<(string Op, int Pid)> Calls { get; } = new();
    public int? Foreground { get; set; }

    public Proc Add(int pid, string path, int parentPid = 1, string publisher = "Vendor")
    {
        // Takes the text after the last backslash, so @"C:\Apps\Chat\chat.exe" gives "chat.exe";
        // with no backslash, LastIndexOf is -1 and the whole path is kept.
        var name = path[(path.LastIndexOf('\\') + 1)..];
        // The start time is a fixed UTC instant plus pid seconds, so each PID gets a distinct,
        // repeatable start time that Is compares against.
        var row = new RunningProcess(pid, parentPid, name, path, new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc).AddSeconds(pid), 100, 10, 1, publisher, "Product");
        return Procs[pid] = new Proc { Row = row };
    }

    /// <summary>
    /// A null start or an empty path skips that check. The start time is compared through
    /// ProcessIdentity.SameStart, and the path ignoring case.
    /// </summary>
    private bool Is(int pid, DateTime? start, string? path, out Proc proc)
        => Procs.TryGetValue(pid, out proc!) && proc.Alive
           && (start is null || ProcessIdentity.SameStart(start.Value, proc.Row.StartTime!.Value))
           && (string.IsNullOrEmpty(path) || string.Equals(path, proc.Row.Path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The call is logged before the check, so Calls also holds attempts on dead or mismatched
    /// processes; a test asserting that no call touched a PID depends on this.
    /// </summary>
    private bool Do(string op, int pid, DateTime? start, string? path, Action<Proc> change)
    {
        Calls.Add((op, pid));
        if (!Is(pid, start, path, out var p)) return false;
        change(p);
        return true;
    }

    public string? TryGetImagePath(int pid) => Is(pid, null, null, out var p) ? p.Row.Path : null;
    public UndoApply SetAffinityForUndo(int pid, DateTime s, string path, long mask) => Do("affinity", pid, s, path, p => p.Affinity = mask) ? UndoApply.Applied : UndoApply.Failed;
    public UndoApply SetPriorityForUndo(int pid, DateTime s, string path, string c) => Do("priority", pid, s, path, p => p.Priority = c) ? UndoApply.Applied : UndoApply.Failed;
    public bool TryGetStartTime(int pid, out DateTime start)
    {
        start = Is(pid, null, null, out var p) ? p.Row.StartTime!.Value : default;
        return start != default;
    }
    public StartTimeLookup TryGetStartTimeForUndo(int pid, out DateTime start)
        => TryGetStartTime(pid, out start) ? StartTimeLookup.Found : StartTimeLookup.NotRunning;
    public bool CloseGracefully(int pid) => Do("close", pid, null, null, p => p.Alive = false);
    public bool Terminate(int pid, DateTime? s, string? path) => Do("terminate", pid, s, path, p => p.Alive = false);
    public bool Suspend(int pid, DateTime s, string path) => Do("suspend", pid, s, path, p => p.Suspended = true);
    public bool Resume(int pid, DateTime s, string path) => Do("resume", pid, s, path, p => p.Suspended = false);
    public bool TryGetAffinity(int pid, out long mask)
    {
        mask = Is(pid, null, null, out var p) ? p.Affinity : 0;
        return mask != 0;
    }
    public bool SetAffinity(int pid, DateTime s, string path, long mask) => Do("affinity", pid, s, path, p => p.Affinity = mask);
    public bool TryGetPriority(int pid, out string priorityClass)
    {
        priorityClass = Is(pid, null, null, out var p) ? p.Priority : "";
        return priorityClass != "";
    }
    public bool SetPriority(int pid, DateTime s, string path, string c) => Do("priority", pid, s, path, p => p.Priority = c);
    public bool SetEcoQoS(int pid, DateTime s, string path, bool on) => Do("ecoqos", pid, s, path, p => p.EcoQoS = on);
    public int? GetForegroundProcessId() => Foreground;
    /// <summary>
    /// Returns at once instead of waiting: true when the PID is unknown or no longer alive, with
    /// startTimeUtc and timeout ignored.
    /// </summary>
    public bool WaitForExit(int pid, DateTime? startTimeUtc, TimeSpan timeout) => !Is(pid, null, null, out _);
}
