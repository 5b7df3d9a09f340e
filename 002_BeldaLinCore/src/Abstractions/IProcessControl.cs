namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Changes to running processes. Every change is refused for a protected process and acts only
/// on a process whose start time and image path still match.
/// </summary>
public interface IProcessControl
{
    string? TryGetImagePath(int pid);
    UndoApply SetAffinityForUndo(int pid, DateTime expectedStartUtc, string expectedPath, long mask);
    UndoApply SetPriorityForUndo(int pid, DateTime expectedStartUtc, string expectedPath, string priorityClass);
    bool TryGetStartTime(int pid, out DateTime start);
    StartTimeLookup TryGetStartTimeForUndo(int pid, out DateTime start);
    bool CloseGracefully(int pid);
    bool Terminate(int pid, DateTime? expectedStartUtc, string? expectedPath);
    bool Suspend(int pid, DateTime expectedStartUtc, string expectedPath);
    bool Resume(int pid, DateTime expectedStartUtc, string expectedPath);
    bool TryGetAffinity(int pid, out long mask);
    bool SetAffinity(int pid, DateTime expectedStartUtc, string expectedPath, long mask);
    bool TryGetPriority(int pid, out string priorityClass);
    bool SetPriority(int pid, DateTime expectedStartUtc, string expectedPath, string priorityClass);
    bool SetEcoQoS(int pid, DateTime expectedStartUtc, string expectedPath, bool on);
    int? GetForegroundProcessId();
    bool WaitForExit(int pid, DateTime? startTimeUtc, TimeSpan timeout);
}

/// <summary>The outcome of an undo: only a protected process refuses it.</summary>
public enum UndoApply
{
    Applied,
    Protected,
    Failed,
}

/// <summary>A start time read for an undo: found, the process is gone, or it can't be told.</summary>
public enum StartTimeLookup
{
    Found,
    NotRunning,
    Unknown,
}
