using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.GameMode;

public static class FreezeStep
{
    public static void Freeze(
        IReadOnlyList<FreezeAppSelection> ticked,
        IReadOnlyList<RunningProcess> running,
        ProtectionPolicy policy,
        IProcessControl processControl,
        RestoreState state,
        ILogSink log,
        Action? persist = null)
    {
        var excludedPids = new HashSet<int>(policy.ProtectedPids(running));

        var fgPid = processControl.GetForegroundProcessId();
        if (fgPid.HasValue && fgPid.Value > 0)
        {
            var byPid = new Dictionary<int, RunningProcess>();
            foreach (var p in running) byPid.TryAdd(p.Pid, p);

            // Exclude foreground and all its ancestors
            int walk = fgPid.Value;
            while (walk > 0 && excludedPids.Add(walk))
            {
                if (!byPid.TryGetValue(walk, out var fgRow)
                    || fgRow.ParentPid <= 0 || fgRow.ParentPid == walk)
                    break;
                walk = fgRow.ParentPid;
            }
        }

        var childrenByParent = new Dictionary<int, List<RunningProcess>>();
        foreach (var proc in running)
        {
            if (proc.Pid <= 0) continue;
            if (!childrenByParent.TryGetValue(proc.ParentPid, out var list))
            {
                list = new List<RunningProcess>();
                childrenByParent[proc.ParentPid] = list;
            }
            list.Add(proc);
        }

        var candidates = new List<(RunningProcess p, int depth)>();
        var visited = new HashSet<int>();

        void Walk(RunningProcess node, int depth)
        {
            if (visited.Contains(node.Pid)) return;
            if (excludedPids.Contains(node.Pid)
                || policy.IsProtected(node, out _)
                || policy.IsLocked(node))
            {
                visited.Add(node.Pid);
                log.Log("Warn", $"Process {node.Pid} ({node.Path}) is protected or foreground; skipping freeze.");
            }
            else
            {
                visited.Add(node.Pid);
                candidates.Add((node, depth));
            }

            if (childrenByParent.TryGetValue(node.Pid, out var children))
            {
                foreach (var child in children)
                {
                    if (node.StartTime.HasValue && child.StartTime.HasValue && child.StartTime.Value >= node.StartTime.Value)
                        Walk(child, depth + 1);
                }
            }
        }

        foreach (var app in ticked)
        {
            if (string.IsNullOrWhiteSpace(app.Path)) continue;
            if (policy.IsProtectedPath(app.Path))
            {
                log.Log("Warn", $"Path {app.Path} is protected/locked; skipping freeze.");
                continue;
            }

            foreach (var root in running.Where(p => PathMatcher.SamePath(p.Path, app.Path)).ToList())
            {
                Walk(root, 0);
            }
        }

        foreach (var proc in candidates.OrderByDescending(c => c.depth).Select(c => c.p).ToList())
        {
            if (!proc.StartTime.HasValue || string.IsNullOrWhiteSpace(proc.Path))
            {
                log.Log("Warn", $"Process {proc.Pid} ({proc.Path}) has no known start time or path from the scan; skipping freeze.");
                continue;
            }

            if (!processControl.TryGetStartTime(proc.Pid, out var currentStart))
            {
                log.Log("Warn", $"Could not get start time for process {proc.Pid} ({proc.Path}); skipping freeze.");
                continue;
            }

            if (!ProcessIdentity.SameStart(proc.StartTime.Value, currentStart))
            {
                log.Log("Warn", $"Process {proc.Pid} ({proc.Path}) start time differs from the scan (PID reused?); skipping freeze.");
                continue;
            }

            var frozenEntry = new FrozenProcessState
            {
                Pid = proc.Pid,
                StartTimeUtc = currentStart,
                Path = proc.Path
            };
            state.FrozenProcesses.Add(frozenEntry);
            persist?.Invoke();

            if (!processControl.Suspend(proc.Pid, proc.StartTime.Value, proc.Path))
            {
                state.FrozenProcesses.Remove(frozenEntry);
                log.Log("Warn", $"Failed to suspend process {proc.Pid} ({proc.Path}).");
                continue;
            }

            log.Log("Info", $"Suspended process {proc.Pid} ({proc.Path}).");
        }
    }

    public static List<int> Restore(RestoreState state, IProcessControl processControl, ILogSink log)
    {
        var remaining = new List<int>();
        if (state?.FrozenProcesses == null || state.FrozenProcesses.Count == 0) return remaining;

        foreach (var entry in state.FrozenProcesses.AsEnumerable().Reverse().ToList())
        {
            var lookup = processControl.TryGetStartTimeForUndo(entry.Pid, out var currentStart);
            if (lookup == StartTimeLookup.Unknown)
            {
                log.Log("Warn", $"Could not check process {entry.Pid} ({entry.Path}); it stays on the restore list.");
                remaining.Add(entry.Pid);
                continue;
            }

            if (lookup == StartTimeLookup.Found && ProcessIdentity.SameStart(currentStart, entry.StartTimeUtc))
            {
                if (processControl.Resume(entry.Pid, entry.StartTimeUtc, entry.Path))
                    log.Log("Info", $"Resumed process {entry.Pid} ({entry.Path}).");
                else
                {
                    log.Log("Warn", $"Failed to resume process {entry.Pid} ({entry.Path}).");
                    remaining.Add(entry.Pid);
                }
                continue;
            }

            log.Log("Info", $"Process {entry.Pid} ({entry.Path}) already gone; skipping resume.");
        }

        return remaining;
    }
}
