using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;

namespace BeldaLin.Core.Checks;

/// <summary>
/// Re-checks GPU drivers on every run and compares against saved state.
/// </summary>
/// <remarks>
/// Per spec rule 3: driver update checks must re-check on every run — no daily cache.
/// Skipped while gaming or Game Mode active.
/// </remarks>
public record DriverUpdateCheckResult(
    bool HasChanged,
    bool IsFirstRun,
    bool SkippedGaming,
    IReadOnlyList<GpuDriverSeen> CurrentDrivers,
    IReadOnlyList<GpuDriverSeen> ChangedDrivers,
    string Message);

public class DriverUpdateChecker
{
    public const string SeenFileName = "driver-seen.json";

    public const string Cimv2Scope = "root\\cimv2";

    private readonly IWmiQuery _wmiQuery;
    private readonly IAppDataStore _appDataStore;
    private readonly IGameActivity _gameActivity;

    public DriverUpdateChecker(
        IWmiQuery wmiQuery,
        IAppDataStore appDataStore,
        IGameActivity gameActivity)
    {
        _wmiQuery = wmiQuery ?? throw new ArgumentNullException(nameof(wmiQuery));
        _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
        _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));
    }

    /// <summary>
    /// Queries current GPU drivers, compares to saved seen state, and returns a result.
    /// Records the state on the first run only (unless gaming guard triggers).
    /// </summary>
    public async Task<DriverUpdateCheckResult> CheckDriversAsync(
        CancellationToken cancellationToken = default)
    {
        // The gaming guard runs before any WMI query or file access, so nothing is read or saved
        // while a game is active.
        if (_gameActivity.IsGameOrGameModeActive)
        {
            return new DriverUpdateCheckResult(
                HasChanged: false,
                IsFirstRun: false,
                SkippedGaming: true,
                CurrentDrivers: Array.Empty<GpuDriverSeen>(),
                ChangedDrivers: Array.Empty<GpuDriverSeen>(),
                Message: "Driver update check is skipped while gaming or Game Mode is active.");
        }

        var current = await QueryCurrentDriversAsync(cancellationToken).ConfigureAwait(false);

        // With no controllers found, the saved state is left untouched, so a failed query never
        // overwrites the baseline with an empty list.
        if (current.Count == 0)
        {
            return new DriverUpdateCheckResult(
                HasChanged: false,
                IsFirstRun: false,
                SkippedGaming: false,
                CurrentDrivers: Array.Empty<GpuDriverSeen>(),
                ChangedDrivers: Array.Empty<GpuDriverSeen>(),
                Message: "No video controllers detected via local query.");
        }

        var hasSaved = _appDataStore.Exists(SeenFileName);
        // First run saves the baseline and reports no change; later runs only compare and never
        // save, so a change keeps being reported until AcknowledgeCurrentDrivers is called.
        if (!hasSaved)
        {
            SaveDrivers(current);
            return new DriverUpdateCheckResult(
                HasChanged: false,
                IsFirstRun: true,
                SkippedGaming: false,
                CurrentDrivers: current,
                ChangedDrivers: Array.Empty<GpuDriverSeen>(),
                Message: "Initial GPU driver state recorded.");
        }

        // An unreadable saved file yields an empty baseline, which makes every current GPU look
        // new.
        var previous = LoadSavedDrivers();
        var changed = FindChangedDrivers(previous, current);

        if (changed.Count > 0)
        {
            return new DriverUpdateCheckResult(
                HasChanged: true,
                IsFirstRun: false,
                SkippedGaming: false,
                CurrentDrivers: current,
                ChangedDrivers: changed,
                Message: $"GPU driver changed — clean shader caches?");
        }

        return new DriverUpdateCheckResult(
            HasChanged: false,
            IsFirstRun: false,
            SkippedGaming: false,
            CurrentDrivers: current,
            ChangedDrivers: Array.Empty<GpuDriverSeen>(),
            Message: "GPU drivers are unchanged.");
    }

    /// <summary>
    /// Explicit "don't warn again" persistence — stores the provided drivers as the
    /// new baseline so subsequent runs treat them as unchanged.
    /// </summary>
    public void AcknowledgeCurrentDrivers(IReadOnlyList<GpuDriverSeen> drivers)
    {
        // Replaces the whole baseline with the list given, so passing a subset drops the other
        // devices and they will be reported as new next run.
        SaveDrivers(drivers);
    }

    /// <summary>
    /// Query video controllers via WMI. Safe against COM/WMI failures — returns what
    /// was collected on any exception (never throws).
    /// </summary>
    public async Task<IReadOnlyList<GpuDriverSeen>> QueryCurrentDriversAsync(
        CancellationToken cancellationToken = default)
    {
        const string query = "SELECT DeviceID, Name, DriverVersion, DriverDate FROM Win32_VideoController";

        var result = new List<GpuDriverSeen>();
        // Any exception from the query or row parsing ends the loop early, so the list may hold
        // only the rows read before the failure.
        try
        {
            var rows = await _wmiQuery.QueryAsync(Cimv2Scope, query, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            foreach (var row in rows)
            {
                var deviceId = row.TryGetValue("DeviceID", out var id) && id is not null
                    ? id.ToString()?.Trim() ?? string.Empty
                    : string.Empty;
                var name = row.TryGetValue("Name", out var n) && n is not null
                    ? n.ToString()?.Trim() ?? "Unknown GPU"
                    : "Unknown GPU";
                var version = row.TryGetValue("DriverVersion", out var v) && v is not null
                    ? v.ToString()?.Trim() ?? string.Empty
                    : string.Empty;
                var date = row.TryGetValue("DriverDate", out var d) && d is not null
                    ? d.ToString()?.Trim()
                    : null;

                // Rows with neither a DeviceID nor a version are dropped, since they give no key
                // or value to compare on later runs.
                if (!string.IsNullOrEmpty(deviceId) || !string.IsNullOrEmpty(version))
                {
                    result.Add(new GpuDriverSeen(deviceId, name, version, date));
                }
            }
        }
        catch
        {
            // WMI failures are non-fatal — return what was collected; caller decides what to do.
        }

        return result;
    }

    /// <summary>
    /// Returns the drivers whose version or date has changed from the
    /// previous snapshot. Matching is done by DeviceID (preferred) then GPU name.
    /// Empty list if both collections agree on every device.
    /// </summary>
    public static IReadOnlyList<GpuDriverSeen> FindChangedDrivers(
        IReadOnlyList<GpuDriverSeen> previous,
        IReadOnlyList<GpuDriverSeen> current)
    {
        var result = new List<GpuDriverSeen>();
        var previousByKey = new Dictionary<string, GpuDriverSeen>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in previous)
        {
            // Keys fall back to the GPU name when DeviceID is empty; two saved entries sharing a
            // key collapse to the last one.
            var key = !string.IsNullOrEmpty(p.DeviceId) ? p.DeviceId : p.Name;
            previousByKey[key] = p;
        }

        foreach (var c in current)
        {
            var key = !string.IsNullOrEmpty(c.DeviceId) ? c.DeviceId : c.Name;
            // Any current GPU with no saved match is reported as changed, while a GPU that
            // disappeared is never reported.
            if (!previousByKey.TryGetValue(key, out var prior))
            {
                // New GPU appeared.
                result.Add(c);
                continue;
            }

            // Version compare ignores case, so "31.0.15.5222" and its same text in other casing
            // count as equal; a missing version on both sides (empty) also counts as unchanged.
            var versionChanged = !string.Equals(prior.DriverVersion, c.DriverVersion, StringComparison.OrdinalIgnoreCase);
            // A date change counts only when both snapshots carry a date, so a driver that gains
            // or loses its DriverDate is not reported on that alone.
            var dateChanged = !string.IsNullOrEmpty(c.DriverDate) &&
                              !string.IsNullOrEmpty(prior.DriverDate) &&
                              !string.Equals(prior.DriverDate, c.DriverDate, StringComparison.OrdinalIgnoreCase);

            if (versionChanged || dateChanged)
            {
                result.Add(c);
            }
        }

        return result;
    }

    private void SaveDrivers(IReadOnlyList<GpuDriverSeen> drivers)
    {
        var json = JsonSerializer.Serialize(drivers, new JsonSerializerOptions { WriteIndented = true });
        // Atomic write keeps a half-written file from turning into an empty baseline on the next
        // load.
        _appDataStore.WriteTextAtomic(SeenFileName, json);
    }

    private IReadOnlyList<GpuDriverSeen> LoadSavedDrivers()
    {
        try
        {
            var json = _appDataStore.ReadText(SeenFileName);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var deserialized = JsonSerializer.Deserialize<List<GpuDriverSeen>>(json);
                if (deserialized is not null)
                {
                    return deserialized;
                }
            }
        }
        catch
        {
            // Corrupt file — treat as empty.
        }
        return Array.Empty<GpuDriverSeen>();
    }
}
