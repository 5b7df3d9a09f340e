using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Catalogue;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.GameMode;

public static class ServiceStep
{
    /// <remarks>
    /// Running services ticked by the user are stopped in parallel. Each persists into
    /// <c>state.StoppedServices</c> as it resolves (and a service found <b>already stopping or stopped</b> after a
    /// failed stop is recorded as <c>StoppedByUs = true</c>), so a kill mid-way still leaves everything stopped so
    /// far to revert.
    /// </remarks>
    public static void Stop(IReadOnlyList<string> ticked, IServiceQuery serviceQuery, IServiceControl serviceControl,
        RestoreState state, ILogSink log, Action? persist = null)
    {
        // Only running services are keyed, so a ticked service missing here is reported as already
        // stopped below.
        var running = serviceQuery.List()
            .Where(s => s.IsRunning)
            .ToDictionary(s => s.Name, s => s, StringComparer.OrdinalIgnoreCase);

        var toStop = new List<string>();
        foreach (var name in ticked)
        {
            if (ProtectionPolicy.IsServiceHardSkipped(name))
            {
                log.Log("Warn", "Service '" + name + "' is hard-skipped; will not stop.");
                continue;
            }

            if (ServicePresetsCatalogue.Default.IsNever(name, out var neverReason))
            {
                log.Log("Warn", $"Service '{name}' is on the never-stop list ({neverReason}); will not stop.");
                continue;
            }

            // Checked under both the given and the normalised name, so a variant spelling cannot
            // slip past the core list.
            if (ProtectionPolicy.CoreWindowsServices.Contains(name) || ProtectionPolicy.CoreWindowsServices.Contains(ServicePresetsCatalogue.NormalizeName(name)))
            {
                log.Log("Warn", "Service '" + name + "' is a core Windows service; will not stop.");
                continue;
            }

            if (!running.TryGetValue(name, out var info))
            {
                log.Log("Info", "Service '" + name + "' is already stopped; skipping.");
                continue;
            }

            if (!info.CanStop)
            {
                log.Log("Warn", "Service '" + name + "' does not accept stop control; will not stop.");
                continue;
            }

            IReadOnlyList<string> dependents;
            try
            {
                dependents = serviceControl.GetRunningDependents(name);
            }
            catch
            {
                // A failed dependents query counts as having dependents, so the service is left
                // running.
                dependents = new[] { "(could not check)" };
            }

            if (dependents.Count > 0)
            {
                log.Log("Warn", $"Service '{name}' has running dependent services ({string.Join(", ", dependents)}); will not stop it.");
                continue;
            }

            toStop.Add(name);
        }

        var records = new Dictionary<string, StoppedServiceState>(StringComparer.OrdinalIgnoreCase);
        // Every record is written and persisted before any stop begins, so a crash mid-stop still
        // leaves each one to revert.
        foreach (var name in toStop)
        {
            var record = new StoppedServiceState { Name = name, WasRunning = true };
            state.StoppedServices.Add(record);
            records[name] = record;
            persist?.Invoke();
        }

        var persistLock = new object();
        var timeout = TimeSpan.FromSeconds(15);
        System.Threading.Tasks.Parallel.ForEach(toStop, name =>
        {
            var ok = serviceControl.Stop(name, timeout);
            // A failed stop still counts as ours if the service is now stopping or stopped, since
            // this call may have caused that.
            var ours = ok;
            if (!ok)
            {
                try
                {
                    ours = serviceControl.IsStoppedOrStopping(name);
                }
                catch
                {
                    ours = false;
                }
            }

            // records and the persist callback are shared by the parallel workers, so updates are
            // serialised.
            lock (persistLock)
            {
                records[name].StoppedByUs = ours;
                persist?.Invoke();
            }

            if (ok)
            {
                log.Log("Info", "Stopped service '" + name + "'.");
            }
            else
            {
                log.Log("Warn", "Failed to stop service '" + name + "'.");
            }
        });
    }

    /// <remarks>
    /// Non-fatal per service: a start that fails or times out is reported rather than abandoning the rest.
    /// </remarks>
    public static List<string> Restore(RestoreState state, IServiceControl serviceControl, ILogSink log)
    {
        var failed = new System.Collections.Concurrent.ConcurrentBag<string>();
        // Duplicate names, for instance from repeated runs, are started once; the comparison
        // ignores case.
        var names = state.StoppedServices
            .Where(s => s.ShouldRestart && !string.IsNullOrWhiteSpace(s.Name))
            .Select(s => s.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name => IsSafeToStart(name, log))
            .ToList();
        var timeout = TimeSpan.FromSeconds(30);
        System.Threading.Tasks.Parallel.ForEach(names, name =>
        {
            if (serviceControl.Start(name, timeout))
            {
                log.Log("Info", "Started service '" + name + "'.");
            }
            else
            {
                log.Log("Warn", "Failed to start service '" + name + "'.");
                failed.Add(name);
            }
        });

        return failed.ToList();
    }

    /// <summary>
    /// True if the service may be started by the restore path — it is not on any never-touch / hard-skip / core list.
    /// Pinned in code (not only in the catalogue) so a tampered or legacy restore.json cannot launch a service the
    /// app never stops.
    /// </summary>
    private static bool IsSafeToStart(string name, ILogSink log)
    {
        if (ProtectionPolicy.IsServiceHardSkipped(name)
            || ServicePresetsCatalogue.Default.IsNever(name, out _)
            || ProtectionPolicy.CoreWindowsServices.Contains(name)
            || ProtectionPolicy.CoreWindowsServices.Contains(ServicePresetsCatalogue.NormalizeName(name)))
        {
            log.Log("Warn", $"Restore file lists service '{name}', which is on a never-touch list; not starting it.");
            return false;
        }

        return true;
    }
}
