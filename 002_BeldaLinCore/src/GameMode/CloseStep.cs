using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.GameMode;

/// <summary>
/// Game Mode's close step: asks the chosen apps to close, ends what is still running after the
/// close delay, and reopens those marked ReopenAfter when Game Mode ends.
/// </summary>
public static class CloseStep
{
    /// <param name="serviceProcessPaths">Programs of the selected services; the service step stops those, so they are not closed here.</param>
    /// <param name="closeDelay">How long the apps get to close by themselves before they are ended.</param>
    public static void Close(
        IReadOnlyList<CloseAppSelection> ticked,
        IReadOnlyList<RunningProcess> running,
        ProtectionPolicy policy,
        IProcessControl processControl,
        ISet<string> serviceProcessPaths,
        RestoreState state,
        ILogSink log,
        TimeSpan closeDelay,
        Action? saveOnChange = null)
    {
        var protectedPids = policy.ProtectedPids(running);
        foreach (var app in ticked)
        {
            if (string.IsNullOrWhiteSpace(app.Path)) continue;
            if (policy.IsProtectedPath(app.Path))
            {
                log.Log("Warn", $"Path {app.Path} is protected/locked; skipping close.");
                continue;
            }
            if (serviceProcessPaths.Any(s => PathMatcher.SamePath(s, app.Path)))
            {
                log.Log("Info", $"{app.Path} belongs to a selected service; the service step stops it.");
                continue;
            }

            var targets = new List<RunningProcess>();
            foreach (var p in running.Where(p => PathMatcher.SamePath(p.Path, app.Path)))
            {
                if (protectedPids.Contains(p.Pid) || policy.IsProtected(p, out _))
                    log.Log("Warn", $"Process {p.Pid} ({p.Path}) is protected; skipping close.");
                else
                    targets.Add(p);
            }
            if (targets.Count == 0) continue;

            // Recorded and saved before anything closes, so a crash still reopens the app.
            state.ClosedApps.Add(new CloseAppSelection { Path = app.Path, Name = app.Name, ReopenAfter = app.ReopenAfter });
            saveOnChange?.Invoke();

            foreach (var p in targets) processControl.CloseGracefully(p.Pid);
            var deadline = DateTime.UtcNow + closeDelay;
            foreach (var p in targets)
            {
                var left = deadline - DateTime.UtcNow;
                if (processControl.WaitForExit(p.Pid, p.StartTime, left > TimeSpan.Zero ? left : TimeSpan.Zero)) continue;
                if (!processControl.Terminate(p.Pid, p.StartTime, p.Path))
                    log.Log("Warn", $"Failed to close process {p.Pid} ({p.Path}).");
            }
            log.Log("Info", $"Closed {app.Name} ({app.Path}).");
        }
    }

    /// <summary>
    /// Starts again the closed apps marked ReopenAfter that are not running. False when the running
    /// apps could not be listed; then nothing is reopened.
    /// </summary>
    public static bool Reopen(RestoreState state, IProcessStarter starter, ILogSink log, Func<IReadOnlyList<RunningProcess>> listRunning)
    {
        var apps = state.ClosedApps
            .Where(a => a.ReopenAfter && !string.IsNullOrWhiteSpace(a.Path))
            .DistinctBy(a => PathMatcher.Normalize(a.Path), StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (apps.Count == 0) return true;

        IReadOnlyList<RunningProcess> running;
        try { running = listRunning(); }
        catch (Exception ex)
        {
            log.Log("Warn", "Could not list the running apps to reopen closed ones: " + ex.Message);
            return false;
        }

        foreach (var app in apps)
        {
            if (running.Any(p => PathMatcher.SamePath(p.Path, app.Path)))
            {
                log.Log("Info", $"{app.Name} is already running; not reopening it.");
                continue;
            }
            try
            {
                starter.Start(app.Path);
                log.Log("Info", $"Reopened {app.Name} ({app.Path}).");
            }
            catch (Exception ex)
            {
                log.Log("Warn", $"Failed to reopen {app.Path}: {ex.Message}");
            }
        }
        return true;
    }
}
