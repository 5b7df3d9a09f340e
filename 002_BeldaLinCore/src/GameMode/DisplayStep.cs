/*
 * Applies per-monitor display mode and HDR settings from a profile, then puts them back later.
 * Apply matches each target against the live displays and snapshots that display's current state
 * into the shared RestoreState before changing it. It calls the optional persist callback right
 * after the snapshot, so the saved state already holds it when the change is made. Restore walks
 * those snapshots and maps each one to a live device name through ResolveDeviceName, which tries
 * the device path first and then the monitor id. It reapplies the mode and HDR and returns the
 * entries it could not fully put back; LabelFor names those entries in its warnings.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.GameMode;

public static class DisplayStep
{
    public static void Apply(DisplayProfile? profile, IDisplayControl displayControl, RestoreState state, ILogSink log, Action? persist = null)
    {
        // Nothing happens, and no displays are listed, when the profile is missing, disabled or
        // has no targets.
        if (profile is null || !profile.Enabled || profile.Displays is null || profile.Displays.Count == 0) return;

        // The displays are listed once, and every target is matched against that same list.
        var displays = displayControl.ListDisplays();
        foreach (var target in profile.Displays)
        {
            // A target with neither a device name nor a monitor id can never match, so it is
            // skipped without a warning.
            if (string.IsNullOrWhiteSpace(target.DeviceName) && string.IsNullOrWhiteSpace(target.MonitorId)) continue;
            var display = FindTarget(target, displays);
            if (display is null)
            {
                var label = string.IsNullOrWhiteSpace(target.MonitorId) ? target.DeviceName : $"{target.DeviceName} ({target.MonitorId})";
                log.Log("Warn", $"Display '{label}' not found; skipping.");
                continue;
            }

            // The snapshot is added and persisted before ApplyMode or SetHdr runs, so each change
            // is preceded by a record of what it overwrote.
            var previous = Snapshot(display);
            state.DisplayModes.Add(previous);
            persist?.Invoke();

            // A mode is applied only when both width and height are positive; otherwise the
            // resolution is left alone.
            if (target.Mode is { Width: > 0, Height: > 0 })
            {
                if (!displayControl.ApplyMode(display.DeviceName, target.Mode)) log.Log("Warn", $"Failed to apply display mode to {display.DeviceName}.");
                else log.Log("Info", $"Applied display mode {target.Mode} to {display.DeviceName}.");
            }
            // A null Hdr leaves HDR untouched.
            if (target.Hdr.HasValue)
            {
                if (!displayControl.SetHdr(display.DeviceName, target.Hdr.Value)) log.Log("Warn", $"Failed to set HDR={target.Hdr.Value} on {display.DeviceName}.");
                else log.Log("Info", $"Set HDR={target.Hdr.Value} on {display.DeviceName}.");
            }
        }
    }

    /// <summary>
    /// With a monitor id, a single match wins. Several identical monitors sharing the id are told
    /// apart by device name, which gives null if none of them has it. No match gives null without
    /// trying the device name. Without a monitor id, the first display whose device name matches
    /// case-insensitively is returned.
    /// </summary>
    public static BeldaLin.Core.Models.DisplayInfo? FindTarget(DisplayTarget target, IReadOnlyList<BeldaLin.Core.Models.DisplayInfo> displays)
    {
        if (!string.IsNullOrWhiteSpace(target.MonitorId))
        {
            var matches = displays.Where(d => string.Equals(d.MonitorId, target.MonitorId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1) return matches[0];
            if (matches.Count > 1) return matches.FirstOrDefault(d => string.Equals(d.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
            return null; // not found → caller warns and skips
        }
        return displays.FirstOrDefault(d => string.Equals(d.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Missing strings become empty. Hdr is recorded only when the display supports HDR; a null
    /// then makes Restore skip the HDR step for this entry.
    /// </summary>
    public static DisplayModeState Snapshot(BeldaLin.Core.Models.DisplayInfo d) => new()
    {
        DeviceName = d.DeviceName,
        MonitorId = d.MonitorId ?? string.Empty,
        MonitorDevicePath = d.MonitorDevicePath ?? string.Empty,
        FriendlyName = d.FriendlyName ?? string.Empty,
        ConnectorInstance = d.ConnectorInstance,
        Mode = d.CurrentMode ?? new BeldaLin.Core.Models.DisplayMode(),
        Hdr = d.HdrSupported ? d.HdrEnabled : null
    };

    /// <summary>
    /// Resolves a single live display device name for a saved display mode entry, or null when
    /// the monitor is disconnected or can't be resolved unambiguously. Matches on MonitorDevicePath
    /// first when it was captured, else on a unique MonitorId for older entries with no device path.
    /// </summary>
    public static string? ResolveDeviceName(DisplayModeState saved, IReadOnlyList<BeldaLin.Core.Models.DisplayInfo> displays, IReadOnlyList<DisplayModeState>? allSaved = null)
    {
        // A single device-path match resolves the entry. Several matches are ambiguous and give
        // null. No match falls through to the monitor id check.
        if (!string.IsNullOrWhiteSpace(saved.MonitorDevicePath))
        {
            var pathMatches = displays.Where(d => string.Equals(d.MonitorDevicePath, saved.MonitorDevicePath, StringComparison.OrdinalIgnoreCase)).ToList();
            if (pathMatches.Count == 1) return pathMatches[0].DeviceName;
            if (pathMatches.Count > 1) return null;
        }

        if (!string.IsNullOrWhiteSpace(saved.MonitorId))
        {
            var idMatches = displays.Where(d => string.Equals(d.MonitorId, saved.MonitorId, StringComparison.OrdinalIgnoreCase)).ToList();
            // Zero or several live displays with this id give null.
            if (idMatches.Count != 1) return null;
            if (string.IsNullOrWhiteSpace(saved.MonitorDevicePath)) // legacy entry — can't disambiguate two saved identical monitors apart
            {
                // For example, two identical monitors saved without device paths each count 2
                // here, so both stay unresolved rather than risk swapping their modes.
                if (allSaved is not null && allSaved.Count(o => string.Equals(o.MonitorId, saved.MonitorId, StringComparison.OrdinalIgnoreCase)) > 1) return null;
            }
            else if (!string.IsNullOrWhiteSpace(idMatches[0].MonitorDevicePath)) return null; // path non-empty yet path matching failed (conflict)
            return idMatches[0].DeviceName;
        }

        // The entry has a path but no id, and the path didn't match, so the monitor is gone. Only
        // entries with neither a path nor an id fall back to the saved device name.
        if (!string.IsNullOrWhiteSpace(saved.MonitorDevicePath)) return null;
        return saved.DeviceName;
    }

    /// <summary>
    /// A readable display name for a saved display mode entry. Prefers the live monitor's friendly
    /// name, then the saved one, then the monitor id; appends " (connector N)" when the monitor
    /// isn't connected or more than one connected display shares its monitor id.
    /// </summary>
    public static string LabelFor(DisplayModeState saved, IReadOnlyList<BeldaLin.Core.Models.DisplayInfo>? displays, IReadOnlyList<DisplayModeState>? allSaved = null)
    {
        // Entries with no id and no path are labelled by their device name alone.
        if (string.IsNullOrWhiteSpace(saved.MonitorId) && string.IsNullOrWhiteSpace(saved.MonitorDevicePath)) return saved.DeviceName;

        string friendly;
        BeldaLin.Core.Models.DisplayInfo? live = null;
        if (displays is not null)
        {
            // live stays null when the display list is unknown or the entry doesn't resolve, so
            // the saved friendly name is used instead.
            var dev = ResolveDeviceName(saved, displays, allSaved);
            live = dev is null ? null : displays.FirstOrDefault(d => string.Equals(d.DeviceName, dev, StringComparison.OrdinalIgnoreCase));
        }
        if (live is not null && !string.IsNullOrWhiteSpace(live.FriendlyName)) friendly = live.FriendlyName!;
        else if (!string.IsNullOrWhiteSpace(saved.FriendlyName)) friendly = saved.FriendlyName;
        else friendly = $"monitor {saved.MonitorId}";

        var connector = live?.ConnectorInstance ?? saved.ConnectorInstance;
        // Despite its name, this counts live displays sharing the id. For example, two connected
        // identical monitors on connector 2 yield "Name (connector 2)". Connector 0 never gets a
        // suffix.
        var twoSavedSameCase = displays is not null && displays.Count(d => string.Equals(d.MonitorId, saved.MonitorId, StringComparison.OrdinalIgnoreCase)) > 1;
        if (connector == 0 || (!twoSavedSameCase && live is not null)) return friendly;
        return $"{friendly} (connector {connector})";
    }

    /// <summary>
    /// Returns the saved DeviceName of each display that could not be found or only partly
    /// restored (the log names it by its label), so the caller can keep those entries for a retry;
    /// an empty list means everything was put back.
    /// </summary>
    public static List<string> Restore(RestoreState state, IDisplayControl displayControl, ILogSink log)
    {
        var unresolved = new List<string>();
        // A null state or an empty list returns an empty result without listing any displays.
        if (state?.DisplayModes is null || state.DisplayModes.Count == 0) return unresolved;
        IReadOnlyList<BeldaLin.Core.Models.DisplayInfo>? displays = null;
        // A failure here is logged, not thrown. displays then stays null, so every entry resolves
        // to null and is reported unresolved for a retry.
        try { displays = displayControl.ListDisplays(); }
        catch (Exception ex) { log.Log("Warn", "Could not list displays for restore: " + ex.Message); }

        foreach (var saved in state.DisplayModes)
        {
            // Both the mode and HDR steps are attempted even if the first fails; the flag only
            // records a partial failure.
            var display_ok = true;
            try
            {
                var deviceName = displays is null ? null : ResolveDeviceName(saved, displays, state.DisplayModes);
                if (deviceName is null)
                {
                    log.Log("Warn", $"{LabelFor(saved, displays, state.DisplayModes)} is not connected or can't be told apart from an identical one; display not restored.");
                    unresolved.Add(saved.DeviceName);
                    // continue skips the final add, so an unresolved entry is listed only once.
                    continue;
                }
                if (saved.Mode is { Width: > 0, Height: > 0 })
                {
                    if (!displayControl.ApplyMode(deviceName, saved.Mode)) { log.Log("Warn", $"Failed to restore display mode for {deviceName}."); display_ok = false; }
                    else log.Log("Info", $"Restored display mode {saved.Mode} for {deviceName}.");
                }
                if (saved.Hdr.HasValue)
                {
                    if (!displayControl.SetHdr(deviceName, saved.Hdr.Value)) { log.Log("Warn", $"Failed to restore HDR={saved.Hdr.Value} on {deviceName}."); display_ok = false; }
                    else log.Log("Info", $"Restored HDR={saved.Hdr.Value} on {deviceName}.");
                }
            }
            catch (Exception ex) { log.Log("Warn", $"Exception restoring display {saved.DeviceName}: " + ex.Message); display_ok = false; }
            if (!display_ok) unresolved.Add(saved.DeviceName);
        }
        return unresolved;
    }
}
