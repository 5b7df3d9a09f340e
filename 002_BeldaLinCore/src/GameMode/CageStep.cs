/*
 * Cages and uncages background processes, with RestoreState.CagedProcesses as the record both
 * passes share. Apply matches each selected app's path to the running processes and skips
 * protected, unidentifiable and already recorded ones. For each process left, it records the
 * current affinity (and the priority, when one is chosen) before setting the cage mask, priority
 * and EcoQoS. Restore checks each record's pid by start time, sets the saved values back and
 * returns the pids to retry.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.GameMode;

/// <summary>
/// Game Mode's cage: pins the chosen background apps to the CageMask cores, with their chosen
/// priority and EcoQoS, recording what each had before so Restore can put it back.
/// </summary>
public static class CageStep
{
    /// <param name="saveOnChange">Called with each record after it is added and before the process changes; a throw stops the pass.</param>
    public static void Apply(
        IReadOnlyList<CageAppSelection> cageApps,
        IReadOnlyList<RunningProcess> running,
        ProtectionPolicy policy,
        IProcessControl processControl,
        ulong cageMask,
        RestoreState state,
        ILogSink log,
        bool checkPid = false,
        Action<CagedProcessState>? saveOnChange = null)
    {
        if (cageMask == 0 || cageApps.Count == 0) return;
        var protectedPids = policy.ProtectedPids(running);

        foreach (var app in cageApps)
        {
            if (string.IsNullOrWhiteSpace(app.Path) || policy.IsProtectedPath(app.Path)) continue;
            var priority = ConfigBuilder.NormalizePriority(app.Priority);

            foreach (var p in running)
            {
                if (!PathMatcher.SamePath(p.Path, app.Path)) continue;
                // The start time is what tells this process apart from a later one that reuses its
                // pid, so a process without a start time is never caged.
                if (p.Pid <= 0 || !p.StartTime.HasValue) continue;
                if (protectedPids.Contains(p.Pid) || policy.IsProtected(p, out _)) continue;
                var start = p.StartTime.Value;
                // Skips a process that is already on the list, since a second record would save
                // the cage mask as its original affinity.
                if (state.CagedProcesses.Any(c => c.Pid == p.Pid && ProcessIdentity.SameStart(c.StartTimeUtc, start))) continue;
                if (!processControl.TryGetAffinity(p.Pid, out var affinity))
                {
                    log.Log("Warn", $"Could not read the affinity of process {p.Pid} ({p.Path}); not caging it.");
                    continue;
                }
                // The priority changes only when one other than Normal is chosen and the current one can be read.
                string? priorityBefore = null;
                // The check short-circuits, so TryGetPriority runs only for BelowNormal or Idle.
                // On Normal, priorityBefore stays null, so OriginalPriority is null and Restore
                // leaves the priority alone.
                var changePriority = priority != "Normal" && processControl.TryGetPriority(p.Pid, out priorityBefore);

                var record = new CagedProcessState
                {
                    Pid = p.Pid,
                    StartTimeUtc = start,
                    Path = p.Path,
                    OriginalAffinity = affinity,
                    OriginalPriority = changePriority ? priorityBefore : null,
                    EcoQoS = app.EcoQoS,
                };
                // The record is added and handed to saveOnChange before any change, so Restore
                // knows the process even if setting its affinity fails.
                state.CagedProcesses.Add(record);
                saveOnChange?.Invoke(record);

                // The unchecked cast keeps the bits, so a mask with the top bit set becomes a
                // negative long. On failure the record stays for Restore, and priority and EcoQoS
                // are not tried.
                if (!processControl.SetAffinity(p.Pid, start, p.Path, unchecked((long)cageMask)))
                {
                    log.Log("Warn", $"Failed to cage process {p.Pid} ({p.Path}).");
                    continue;
                }
                if (changePriority && !processControl.SetPriority(p.Pid, start, p.Path, priority))
                    log.Log("Warn", $"Failed to set priority {priority} on process {p.Pid} ({p.Path}).");
                if (app.EcoQoS && !processControl.SetEcoQoS(p.Pid, start, p.Path, true))
                    log.Log("Warn", $"Failed to turn on EcoQoS for process {p.Pid} ({p.Path}).");
                log.Log("Info", $"Caged process {p.Pid} ({p.Path}) to mask 0x{cageMask:X}.");
            }
        }
    }

    /// <summary>
    /// Puts back each caged process's affinity, priority and EcoQoS. Returns the pids that could
    /// not be restored yet; a process that is gone needs nothing.
    /// </summary>
    public static List<int> Restore(RestoreState state, IProcessControl processControl, ILogSink log)
    {
        var failed = new List<int>();
        foreach (var entry in state.CagedProcesses.ToList())
        {
            var lookup = processControl.TryGetStartTimeForUndo(entry.Pid, out var current);
            // Unknown means the process could not be checked, so its pid is returned for a retry
            // rather than dropped.
            if (lookup == StartTimeLookup.Unknown)
            {
                log.Log("Warn", $"Could not check process {entry.Pid} ({entry.Path}); it stays on the restore list.");
                failed.Add(entry.Pid);
                continue;
            }
            // Not found, or found with another start time because the pid now belongs to a new
            // process, counts as done and is not returned.
            if (lookup != StartTimeLookup.Found || !ProcessIdentity.SameStart(current, entry.StartTimeUtc))
            {
                log.Log("Info", $"Process {entry.Pid} ({entry.Path}) already gone; nothing to uncage.");
                continue;
            }

            var results = new List<UndoApply> { processControl.SetAffinityForUndo(entry.Pid, entry.StartTimeUtc, entry.Path, entry.OriginalAffinity) };
            if (entry.OriginalPriority is not null)
                results.Add(processControl.SetPriorityForUndo(entry.Pid, entry.StartTimeUtc, entry.Path, entry.OriginalPriority));
            // An EcoQoS failure is only logged; it does not put the pid on the failed list.
            if (entry.EcoQoS && !processControl.SetEcoQoS(entry.Pid, entry.StartTimeUtc, entry.Path, false))
                log.Log("Warn", $"Could not turn EcoQoS off for process {entry.Pid} ({entry.Path}).");

            // Failed outranks Protected: a protected process is logged but not returned, so it is
            // not retried.
            if (results.Contains(UndoApply.Failed))
            {
                log.Log("Warn", $"Failed to uncage process {entry.Pid} ({entry.Path}).");
                failed.Add(entry.Pid);
            }
            else if (results.Contains(UndoApply.Protected))
                log.Log("Warn", $"Process {entry.Pid} ({entry.Path}) is protected now; left as it is.");
            else
                log.Log("Info", $"Uncaged process {entry.Pid} ({entry.Path}).");
        }
        return failed;
    }
}
