/*
 * Works out which process ids must not be opened: each running game process and every process
 * descended from it. Root ids come from four places: caller-supplied extras, pids registered
 * through AddGamePid(s), the watcher's current game pids, and snapshot processes whose executable
 * name is in the game index. A breadth-first walk over parent-to-child links from a single process
 * snapshot then adds descendants. Recorded start times with a 2-second tolerance guard against
 * reused pids, both when pruning registrations and when linking children to parents.
 * CreateCanOpenPredicate hands the exe names and a denied set computed once to the policy, and
 * returns a closure over that same set.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;

namespace BeldaLin.Core.Protection;

public class GameGuard
{
    private readonly IProcessSnapshot _snapshot;
    private readonly GameExeIndex? _gameIndex;
    private readonly GameWatcher? _watcher;

    /// <summary>
    /// Registered pids mapped to the start time seen when they were added, or null if the pid was
    /// absent from that snapshot. Every read and write goes through lock(_explicitPids).
    /// </summary>
    private readonly Dictionary<int, DateTime?> _explicitPids = new();

    public GameGuard(
        IProcessSnapshot snapshot,
        GameExeIndex? gameIndex = null,
        GameWatcher? watcher = null)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _gameIndex = gameIndex;
        _watcher = watcher;
    }

    public void AddGamePid(int pid)
    {
        if (pid <= 0) return;
        AddGamePids(new[] { pid });
    }

    public void AddGamePids(IEnumerable<int> pids)
    {
        if (pids == null) return;
        // Non-positive ids and duplicates are dropped, so a list holding only 0 and -1 adds
        // nothing.
        var list = pids.Where(p => p > 0).Distinct().ToList();
        if (list.Count == 0) return;

        // A fresh snapshot supplies start times. A pid missing from it is stored with null, and
        // IsDifferentProcess treats null as a match, so such an entry stays until the pid vanishes
        // from a later non-empty snapshot.
        var startTimeByPid = new Dictionary<int, DateTime?>();
        foreach (var s in _snapshot.Snapshot())
        {
            startTimeByPid[s.Pid] = s.StartTime;
        }

        lock (_explicitPids)
        {
            foreach (var p in list)
            {
                // Registering a pid again overwrites its earlier start time.
                _explicitPids[p] = startTimeByPid.TryGetValue(p, out var st) ? st : (DateTime?)null;
            }
        }
    }

    public ISet<int> BuildDeniedPids(IEnumerable<int>? extraRootPids = null)
    {
        var result = new HashSet<int>();
        var snapshot = _snapshot.Snapshot();

        var roots = new HashSet<int>();
        if (extraRootPids != null)
        {
            foreach (var p in extraRootPids)
                if (p > 0) roots.Add(p);
        }

        var byPid = new Dictionary<int, ProcSnap>();
        foreach (var s in snapshot)
        {
            byPid[s.Pid] = s;
        }

        lock (_explicitPids)
        {
            // Pruning is skipped on an empty snapshot; otherwise every registered pid would count
            // as missing and be dropped.
            if (snapshot.Count > 0)
            {
                // Iterates over a copy because removing from a Dictionary while enumerating it
                // throws.
                foreach (var kv in _explicitPids.ToList())
                {
                    int pid = kv.Key;
                    var recorded = kv.Value;
                    // A registration is discarded when its pid is gone, or when the start time
                    // differs by more than 2 seconds, meaning the pid now belongs to another
                    // process.
                    if (!byPid.TryGetValue(pid, out var current) || IsDifferentProcess(recorded, current.StartTime))
                    {
                        _explicitPids.Remove(pid);
                    }
                }
            }

            foreach (var kv in _explicitPids)
                roots.Add(kv.Key);
        }

        if (_watcher != null)
        {
            foreach (var pid in _watcher.CurrentGamePids)
                if (pid > 0) roots.Add(pid);
        }

        if (_gameIndex != null)
        {
            foreach (var p in snapshot)
            {
                if (_gameIndex.Contains(p.ExeName))
                    roots.Add(p.Pid);
            }
        }

        // With no roots the result is empty and the child map is never built.
        if (roots.Count == 0) return result;

        // Maps each parent pid to its children, taken from the same snapshot used for the roots.
        var childrenMap = new Dictionary<int, List<int>>();
        foreach (var s in snapshot)
        {
            if (s.Pid <= 0) continue;
            if (!childrenMap.TryGetValue(s.ParentPid, out var list))
            {
                list = new List<int>();
                childrenMap[s.ParentPid] = list;
            }
            list.Add(s.Pid);
        }

        var queue = new Queue<int>();
        // Roots enter the result even if the snapshot does not contain them.
        foreach (var root in roots)
        {
            result.Add(root);
            queue.Enqueue(root);
        }

        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            if (!childrenMap.TryGetValue(cur, out var kids)) continue;
            foreach (var child in kids)
            {
                // A child that started more than 2 seconds before its parent is not a real
                // descendant; the parent pid was reused. For example, a parent started at 10:00:05
                // and a child at 10:00:01 gives a child time earlier than 10:00:03, so the child
                // is skipped.
                if (byPid.TryGetValue(child, out var childSnap) &&
                    byPid.TryGetValue(cur, out var parentSnap) &&
                    StartedBefore(childSnap.StartTime, parentSnap.StartTime))
                {
                    continue;
                }

                // Add returns false for a pid already in the result, which stops repeats and
                // cycles in the parent links.
                if (child <= 0 || !result.Add(child))
                    continue;
                queue.Enqueue(child);
            }
        }

        return result;
    }

    private static bool IsDifferentProcess(DateTime? recorded, DateTime? current)
    {
        // An unknown time on either side counts as the same process.
        if (recorded is null || current is null) return false;
        // For example, recorded 12:00:00.0 and current 12:00:01.5 differ by 1.5 s, which is not
        // over 2, so the entry is kept.
        return Math.Abs((recorded.Value - current.Value).TotalSeconds) > 2;
    }

    private static bool StartedBefore(DateTime? child, DateTime? parent)
    {
        // Null times return false, so the child is linked. The child must start more than 2 s
        // before the parent for this to return true.
        return child is not null && parent is not null &&
            child.Value < parent.Value - TimeSpan.FromSeconds(2);
    }

    public Func<string, int, bool> CreateCanOpenPredicate(
        ProtectionPolicy policy,
        params int[] extraExcludedPids)
    {
        if (_gameIndex != null)
            policy.SetGameExeNames(_gameIndex.ExeNames);

        // The denied set is fixed when this method runs. Processes that start later are caught
        // only by the name checks in the closure.
        var denied = BuildDeniedPids();
        policy.SetDeniedPids(denied);

        // Returns false, meaning do not open, if the pid is excluded or denied, or if the name is
        // protected by the policy or listed in the game index.
        return (processName, pid) =>
        {
            if (extraExcludedPids != null && extraExcludedPids.Contains(pid))
                return false;

            if (policy.IsProtectedName(processName))
                return false;

            if (_gameIndex != null && _gameIndex.Contains(processName))
                return false;

            if (denied.Contains(pid))
                return false;

            return true;
        };
    }
}
