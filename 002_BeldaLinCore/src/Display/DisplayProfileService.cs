using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Display;

/// <summary>
/// A candidate switch the user can keep or put back. Built by
/// <see cref="DisplayProfileService.ApplyManual"/>; the UI keeps the handle and
/// acts on the user's choice.
/// </summary>
public sealed class PendingDisplayChange
{
    private readonly Action<PendingDisplayChange, bool> _finish;
    private IDisposable? _timer;
    private bool _done;

    internal PendingDisplayChange(string profileName, List<DisplayModeState> previous,
        Action<PendingDisplayChange, bool> finish)
    {
        ProfileName = profileName;
        Previous = previous;
        _finish = finish;
    }

    public string ProfileName { get; }
    public TimeSpan Timeout { get; internal set; }
    internal List<DisplayModeState> Previous { get; }
    public bool IsDone => _done;

    /// <summary>The displays that could not be put back once undone.</summary>
    public IReadOnlyList<string> RevertFailures { get; internal set; } = Array.Empty<string>();

    internal void Attach(IDisposable timer) => _timer = timer;

    /// <summary>Keep the change. Returns false if it was already decided.</summary>
    public bool Confirm() => Finish(true);

    /// <summary>Put the previous settings back. Returns false if already decided.</summary>
    public bool Revert() => Finish(false);

    private bool Finish(bool keep)
    {
        if (_done)
        {
            return false;
        }
        // Set before the timer is disposed and the callback runs, so a timer firing at the same
        // moment, or a re-entrant call from the callback, sees the change as decided.
        _done = true;
        // A failing timer dispose must not stop the keep or revert itself.
        try { _timer?.Dispose(); } catch { }
        _finish(this, keep);
        return true;
    }
}

/// <summary>
/// Saves a display set and switches to it with a keep/revert prompt. The
/// countdown runs on the given <see cref="IRevertTimer"/>, which calls
/// <see cref="PendingDisplayChange.Revert"/> when the user does nothing.
/// </summary>
public sealed class DisplayProfileService
{
    public static readonly TimeSpan DefaultRevertTimeout = TimeSpan.FromSeconds(15);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public const string PendingRevertFileName = "display-pending-revert.json";

    private readonly IAppDataStore? _data;
    private readonly IDisplayControl _display;
    private readonly IRevertTimer _timer;
    private readonly ILogSink? _log;
    private readonly Func<bool> _blocked;

    public DisplayProfileService(IDisplayControl display, DisplayProfileStore store,
        IRevertTimer timer, ILogSink? log = null, Func<bool>? isBlocked = null, IAppDataStore? pendingFileStore = null)
    {
        _data = pendingFileStore;
        _display = display ?? throw new ArgumentNullException(nameof(display));
        Store = store ?? throw new ArgumentNullException(nameof(store));
        _timer = timer ?? throw new ArgumentNullException(nameof(timer));
        _log = log;
        _blocked = isBlocked ?? (() => false);
    }

    public DisplayProfileStore Store { get; }

    /// <summary>The unanswered change, when there is one.</summary>
    public PendingDisplayChange? Pending { get; private set; }

    /// <summary>The active displays as a saveable set.</summary>
    public List<DisplayTarget> CaptureCurrent() =>
        CaptureTargets(_display.ListDisplays());

    /// <summary>Pure capture, split out so it can be tested without Windows.</summary>
    public static List<DisplayTarget> CaptureTargets(IEnumerable<DisplayInfo> displays) =>
        displays.Select(d => new DisplayTarget
        {
            DeviceName = d.DeviceName,
            FriendlyName = d.FriendlyName,
            MonitorId = d.MonitorId,
            Mode = new DisplayMode(d.CurrentMode.Width, d.CurrentMode.Height,
                d.CurrentMode.RefreshHz, d.CurrentMode.BitsPerPixel, d.CurrentMode.Orientation),
            Hdr = d.HdrSupported ? d.HdrEnabled : null
        }).ToList();

    /// <summary>
    /// The monitor a saved entry refers to: by monitor id, otherwise by its
    /// device name plus a supported mode at the saved resolution. Returns null
    /// when it is not connected, never another monitor.
    /// </summary>
    public static DisplayInfo? FindMonitor(DisplayTarget target,
        IReadOnlyList<DisplayInfo> displays)
    {
        if (!string.IsNullOrWhiteSpace(target.MonitorId))
        {
            var byId = displays.Where(d =>
                string.Equals(d.MonitorId, target.MonitorId, StringComparison.OrdinalIgnoreCase)).ToList();
            // Exactly one id match wins even if Windows renamed its device path since the save.
            if (byId.Count == 1)
            {
                return byId[0];
            }
            // Several monitors sharing one id (identical models) are told apart only by device
            // name; with no name match this gives null rather than a guess.
            return byId.Count > 1
                ? byId.FirstOrDefault(d =>
                      string.Equals(d.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase))
                : null;
        }

        // No reliable id: device name + supported mode only.
        var byName = displays.Where(d =>
            string.Equals(d.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase)).ToList();
        // Zero or several rows with the same device name can't be tied to the saved monitor, so
        // the entry counts as not connected.
        if (byName.Count != 1)
        {
            return null;
        }
        var only = byName[0];
        var m = target.Mode;
        // Without a usable saved size there is nothing to confirm the device name still points at
        // the same monitor.
        if (m == null || m.Width <= 0 || m.Height <= 0)
        {
            return null;
        }
        return only.AvailableModes.Any(x => x.Width == m.Width && x.Height == m.Height)
            ? only
            : null;
    }

    /// <summary>
    /// A profile with no displays is never available, so it can't be applied or matched.
    /// </summary>
    public static bool IsAvailable(SavedDisplayProfile profile, IReadOnlyList<DisplayInfo> displays) =>
        profile.Displays.Count > 0 &&
        profile.Displays.All(t => FindMonitor(t, displays) != null);

    public static bool Matches(SavedDisplayProfile profile, IReadOnlyList<DisplayInfo> displays)
    {
        if (!IsAvailable(profile, displays))
        {
            return false;
        }

        foreach (var t in profile.Displays)
        {
            var monitor = FindMonitor(t, displays)!;
            // Only resolution and refresh are compared; bits per pixel and orientation are
            // ignored, and a zero width or height means "leave the mode alone".
            if (t.Mode.Width > 0 && t.Mode.Height > 0 &&
                (monitor.CurrentMode.Width != t.Mode.Width ||
                 monitor.CurrentMode.Height != t.Mode.Height ||
                 monitor.CurrentMode.RefreshHz != t.Mode.RefreshHz))
            {
                return false;
            }
            // HDR counts only where the monitor supports it now; a saved null means HDR was not
            // supported at capture and is never compared.
            if (t.Hdr.HasValue && monitor.HdrSupported && monitor.HdrEnabled != t.Hdr.Value)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Targets a plan can apply: each saved entry bound to the monitor it was
    /// saved for, addressed by that monitor's current Windows name.
    /// </summary>
    public static List<DisplayTarget> ToGameModeTargets(SavedDisplayProfile profile,
        IReadOnlyList<DisplayInfo> displays)
    {
        var list = new List<DisplayTarget>();
        foreach (var target in profile.Displays)
        {
            var monitor = FindMonitor(target, displays);
            if (monitor == null)
            {
                // Monitors not connected are dropped, so the result can be shorter than the
                // profile.
                continue;
            }
            var bound = DisplayProfileStore.Clone(target);
            // The clone keeps the saved mode and identity but takes the current device name, since
            // Windows may have renumbered the paths.
            bound.DeviceName = monitor.DeviceName;
            list.Add(bound);
        }
        return list;
    }

    /// <summary>
    /// Switch to a saved profile and start the keep/revert window. Refuses
    /// while another change is waiting for an answer or Game Mode is running.
    /// </summary>
    public DisplayApplyResult ApplyManual(SavedDisplayProfile profile, TimeSpan? timeout = null)
    {
        if (Pending is { IsDone: false })
        {
            return Fail("Confirm or revert the last display change first.");
        }
        if (_blocked())
        {
            return Fail("Display profiles can't change while Game Mode is on or busy.");
        }

        // Put back anything an earlier change left behind, or a new apply would
        // capture the broken state and turn it into the "previous" values.
        var stale = RevertStaleOnStartup();
        if (stale.Count > 0)
        {
            return Fail("Couldn't change back " + string.Join(", ", stale) + ". Fix that monitor first.");
        }

        // persistPending makes ApplyCore write the revert file before touching any monitor, so a
        // crash inside the window is undone on the next start.
        var applied = ApplyCore(profile, out var previous, persistPending: true);
        if (!applied.Success)
        {
            return applied;
        }

        var change = new PendingDisplayChange(profile.Name, previous, OnFinished)
        {
            Timeout = timeout ?? DefaultRevertTimeout
        };
        // The timer calls Revert, which runs through the same once-only Finish as the user's
        // buttons, so a late tick after Confirm does nothing and returns false.
        change.Attach(_timer.Start(change.Timeout, () => change.Revert()));
        Pending = change;

        return new DisplayApplyResult
        {
            Success = true,
            Message = applied.Message,
            Pending = change
        };
    }

    /// <summary>
    /// Put back anything left over from a change that never got an answer, for
    /// instance when the app was closed or the machine lost power during the
    /// window. Call this before capturing <c>previous</c>; without it the next
    /// write saves the broken state as "what to restore". Returns the labels that
    /// could not be reverted this time. The file is kept in that case, so the
    /// next start does not lose it.
    /// </summary>
    public IReadOnlyList<string> RevertStaleOnStartup()
    {
        // Nothing to check without a store, or while a change still waits for an answer.
        if (_data == null || (Pending != null && !Pending.IsDone))
        {
            return Array.Empty<string>();
        }
        try
        {
            if (!_data.Exists(PendingRevertFileName))
            {
                return Array.Empty<string>();
            }
            List<DisplayModeState>? previous = null;
            try
            {
                previous = JsonSerializer.Deserialize<List<DisplayModeState>>(_data.ReadText(PendingRevertFileName) ?? string.Empty, JsonOptions);
            }
            catch (JsonException)
            {
            }

            // An unreadable or empty file is removed so it can't block every later apply.
            if (previous == null || previous.Count == 0)
            {
                _log?.Log("Warn", "Display revert file was empty or damaged; removed it.");
                ClearPendingFile();
                return Array.Empty<string>();
            }

            var failures = RestoreAll(previous);
            if (failures.Count == 0)
            {
                ClearPendingFile();
                _log?.Log("Info", "Put the display back after an unconfirmed change.");
            }
            else
            {
                _log?.Log("Warn", "Could not put back: " + string.Join(", ", failures) + ". Will retry next start.");
            }
            return failures;
        }
        catch (Exception ex)
        {
            _log?.Log("Warn", "Display revert check failed: " + ex.Message);
            return Array.Empty<string>();
        }
    }

    private DisplayApplyResult ApplyCore(SavedDisplayProfile profile,
        out List<DisplayModeState> previous, bool persistPending = false)
    {
        previous = new List<DisplayModeState>();

        if (_blocked())
        {
            return Fail("Display profiles can't change while Game Mode is on or busy.");
        }

        var displays = _display.ListDisplays();
        if (!IsAvailable(profile, displays))
        {
            return Fail("One or more monitors in this profile are not connected.");
        }

        // Remember the current settings for every monitor before changing any of
        // them. The snapshots go to disk first, so a force close during the window
        // still leaves a revert file behind.
        var plans = new List<(DisplayTarget Target, DisplayInfo Monitor, DisplayModeState Snapshot)>();
        foreach (var target in profile.Displays)
        {
            var monitor = FindMonitor(target, displays)!;
            plans.Add((target, monitor, DisplayStep.Snapshot(monitor)));
        }

        if (persistPending && _data != null)
        {
            try
            {
                _data.WriteTextAtomic(PendingRevertFileName,
                    JsonSerializer.Serialize(plans.Select(p => p.Snapshot).ToList(), JsonOptions));
            }
            catch (Exception ex)
            {
                _log?.Log("Warn", "Could not write the display revert file: " + ex.Message);
                // Without the revert file a crash would leave no way back, so the switch is
                // refused instead.
                return Fail("Couldn't save the safety copy of your display settings, so nothing was changed.");
            }
        }

        var newState = new List<DisplayModeState>();
        foreach (var (target, monitor, snapshot) in plans)
        {
            // Added before the change is tried, so a rollback covers this monitor even when its
            // change only partly went through.
            newState.Add(snapshot);
            var ok = true;
            try
            {
                // Equal modes are skipped to avoid a needless mode switch and screen flicker.
                if (target.Mode.Width > 0 && target.Mode.Height > 0 && !target.Mode.Equals(snapshot.Mode))
                {
                    ok = _display.ApplyMode(monitor.DeviceName, target.Mode);
                }
                if (ok && target.Hdr.HasValue && monitor.HdrSupported &&
                    monitor.HdrEnabled != target.Hdr.Value)
                {
                    ok = _display.SetHdr(monitor.DeviceName, target.Hdr.Value);
                }
            }
            catch (Exception ex)
            {
                _log?.Log("Warn", $"Display apply threw for {monitor.DeviceName}: {ex.Message}");
                ok = false;
            }

            if (!ok)
            {
                // Put back what already changed so the prompt is not needed at all.
                var failures = RestoreAll(newState);
                var name = string.IsNullOrWhiteSpace(monitor.FriendlyName) ? monitor.DeviceName : monitor.FriendlyName;
                if (failures.Count == 0)
                {
                    ClearPendingFile();
                    return Fail($"Windows refused the change on {name}. Everything was put back.");
                }
                return Fail($"Windows refused the change on {name}, and couldn't change back {string.Join(", ", failures)}.");
            }
        }

        previous = newState;
        _log?.Log("Info", $"Applied display profile '{profile.Name}'.");
        return new DisplayApplyResult { Success = true, Message = $"Applied \"{profile.Name}\"." };
    }

    private void OnFinished(PendingDisplayChange pending, bool keep)
    {
        // A stale handle that is no longer current clears nothing, so a newer pending change stays
        // in place.
        if (ReferenceEquals(Pending, pending))
        {
            Pending = null;
        }

        if (keep)
        {
            ClearPendingFile();
            _log?.Log("Info", $"Kept display profile '{pending.ProfileName}'.");
            return;
        }

        // Whether or not it worked, the failures go on the handle, so the UI can show which
        // monitors stayed changed.
        var failures = RestoreAll(pending.Previous);
        pending.RevertFailures = failures;
        if (failures.Count == 0)
        {
            ClearPendingFile();
            _log?.Log("Info", $"Reverted display profile '{pending.ProfileName}'.");
            return;
        }
        // On failure the revert file stays, so the next start retries.
        _log?.Log("Warn",
            $"Display profile '{pending.ProfileName}' could not be fully reverted: {string.Join(", ", failures)}.");
    }

    /// <summary>
    /// Put each target back the other way round from how it was applied, and
    /// return the displays that could not be changed. A monitor that is not
    /// connected any more is reported, never substituted by another one.
    /// </summary>
    private List<string> RestoreAll(List<DisplayModeState> previous)
    {
        var failures = new List<string>();
        if (previous.Count == 0)
        {
            return failures;
        }
        // While blocked, nothing is touched and every entry counts as failed, so callers keep the
        // revert file.
        if (_blocked())
        {
            _log?.Log("Warn", "Display revert skipped: Game Mode is on or busy.");
            return previous.Select(p => Label(p, null, previous)).Distinct().ToList();
        }

        IReadOnlyList<DisplayInfo>? displays = null;
        try
        {
            displays = _display.ListDisplays();
        }
        catch (Exception ex)
        {
            _log?.Log("Warn", "Display revert could not list monitors: " + ex.Message);
        }

        // Reverse order undoes changes in the opposite order they were applied in.
        foreach (var target in previous.AsEnumerable().Reverse())
        {
            var ok = true;
            try
            {
                // If listing failed, no monitor can be resolved and each entry fails rather than
                // being written by a device name that may now point elsewhere.
                var name = displays == null
                    ? null
                    : DisplayStep.ResolveDeviceName(target, displays, previous);
                if (name == null)
                {
                    _log?.Log("Warn", Label(target, displays, previous) + " is not connected or can't be told apart from an identical one; display not changed.");
                    ok = false;
                }
                else
                {
                    // Each step runs even if the other failed, so as much as possible is put back;
                    // any failure marks the whole display.
                    if (target.Mode.Width > 0 && target.Mode.Height > 0 && !_display.ApplyMode(name, target.Mode))
                    {
                        ok = false;
                    }
                    if (target.Hdr.HasValue && !_display.SetHdr(name, target.Hdr.Value))
                    {
                        ok = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Log("Warn", "Display revert threw for " + target.DeviceName + ": " + ex.Message);
                ok = false;
            }

            if (!ok)
            {
                var label = Label(target, displays, previous);
                _log?.Log("Warn", "Couldn't change back " + label + ".");
                failures.Add(label);
            }
        }
        return failures;
    }

    private string Label(DisplayModeState p, IReadOnlyList<DisplayInfo>? displays,
        IReadOnlyList<DisplayModeState>? previous)
    {
        // Saved identity only. A bare device fallback can point at another row after
        // Windows renumbers paths during the revert window.
        if (!string.IsNullOrWhiteSpace(p.MonitorId) || !string.IsNullOrWhiteSpace(p.MonitorDevicePath))
        {
            return DisplayStep.LabelFor(p, displays, previous);
        }

        // No saved identity: use the friendly name of the monitor on that device
        // name, otherwise the device name itself.
        try
        {
            // Reuses the list it was given so a revert does not query Windows again per label.
            var info = (displays ?? _display.ListDisplays())
                .FirstOrDefault(x => string.Equals(x.DeviceName, p.DeviceName, StringComparison.OrdinalIgnoreCase));
            if (info != null && !string.IsNullOrWhiteSpace(info.FriendlyName))
            {
                return info.FriendlyName;
            }
        }
        catch
        {
            // best effort only
        }
        return p.DeviceName;
    }

    private void ClearPendingFile()
    {
        try
        {
            if (_data != null && _data.Exists(PendingRevertFileName))
            {
                _data.Delete(PendingRevertFileName);
            }
        }
        catch (Exception ex)
        {
            _log?.Log("Warn", "Could not remove the display revert file: " + ex.Message);
        }
    }

    private static DisplayApplyResult Fail(string message) =>
        new() { Success = false, Message = message };
}
