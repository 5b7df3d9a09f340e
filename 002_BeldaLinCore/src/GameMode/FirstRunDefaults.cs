/*
 * Decides once whether a new install gets a starting set of apps and services, picks them from a
 * scan, and records what was applied. MarkIfFirstRun writes a pending marker on a fresh install.
 * ShouldApply then allows applying only to the default profile while it has no selection. Compute
 * filters the scan into picks. Complete saves the picks and removes the marker, so the defaults
 * are not offered again; LoadApplied reads those saved picks back.
 */
using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Catalogue;
using BeldaLin.Core.Models;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.GameMode;

public sealed record FirstRunAppPick(string Path, string Name, string Bucket);
public sealed record FirstRunPicks(IReadOnlyList<FirstRunAppPick> Apps, IReadOnlyList<string> Services);

public static class FirstRunDefaults
{
    public const string PendingFile = "first-run-defaults.pending";
    public const string AppliedFile = "first-run-defaults.json";
    /// <summary>Services that are never picked on first run, regardless of catalogue tier.</summary>
    public static readonly IReadOnlyCollection<string> NeverFirstRunServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SharedRealitySvc", "Spooler" };
    /// <summary>
    /// Shared by Complete and LoadApplied; reading is case-insensitive to property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Returns true when first-run defaults should be applied to the default profile later (see ShouldApply) —
    /// either the pending marker already exists or this is a brand-new install, in which case the marker is written.</summary>
    public static bool MarkIfFirstRun(IAppDataStore store)
    {
        // A leftover marker is checked first, so it still reports true even after the applied file
        // exists.
        if (store.Exists(PendingFile)) return true;
        // An existing applied file, config or profile index means this is not a new install, so no
        // marker is written.
        if (store.Exists(AppliedFile) || store.Exists("config.json") || store.Exists(@"profiles\index.json")) return false;
        store.WriteTextAtomic(PendingFile, "pending");
        return true;
    }

    public static bool ShouldApply(IAppDataStore store, GameModeConfig saved, bool isDefaultProfile)
        => isDefaultProfile && store.Exists(PendingFile) && !ConfigBuilder.HasAnySelection(saved);

    public static FirstRunPicks Compute(ScanResult scan)
    {
        // A service qualifies only when its tier is "Safe" in any case, it is neither locked nor
        // already off, and no protection list, never-set or core-service set excludes it.
        var serviceApps = scan.ServiceStopList
            .Where(s => string.Equals(s.Tier, "Safe", StringComparison.OrdinalIgnoreCase)
                        && !s.IsLocked && !s.AlreadyOff
                        && !ProtectionPolicy.IsServiceHardSkipped(s.ServiceName)
                        && !NeverFirstRunServices.Contains(s.ServiceName)
                        && !ServicePresetsCatalogue.Default.IsNever(s.ServiceName)
                        && !ProtectionPolicy.CoreWindowsServices.Contains(s.ServiceName))
            .Select(s => s.ServiceName)
            .ToList();
        // A program qualifies when it is auto-ticked, neither locked nor protected, has a full
        // path, and its suggested bucket is exactly "Close" or "Cage". This bucket check is
        // case-sensitive, unlike the tier check.
        return new FirstRunPicks(
            scan.Programs
                .Where(p => p.AutoTick && !p.IsLocked && !p.IsProtected && !string.IsNullOrWhiteSpace(p.FullPath)
                            && (p.SuggestedBucket == "Close" || p.SuggestedBucket == "Cage"))
                .Select(p => new FirstRunAppPick(p.FullPath!, p.DisplayName, p.SuggestedBucket!))
                .ToList(),
            serviceApps);
    }

    public static void Complete(IAppDataStore store, FirstRunPicks picks)
    {
        // The applied file is written before the marker is deleted.
        store.WriteTextAtomic(AppliedFile, JsonSerializer.Serialize(picks, Json));
        store.Delete(PendingFile);
    }

    public static FirstRunPicks LoadApplied(IAppDataStore store)
    {
        try
        {
            var raw = store.ReadText(AppliedFile);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var parsed = JsonSerializer.Deserialize<FirstRunPicks>(raw, Json);
                // Null lists in the JSON become empty lists, so callers get no null collections.
                if (parsed is not null) return new FirstRunPicks(parsed.Apps ?? new List<FirstRunAppPick>(), parsed.Services ?? new List<string>());
            }
        }
        catch { /* ignore — fall back to empty picks below */ }
        // A missing, blank, unreadable or malformed file yields empty picks.
        return new FirstRunPicks(new List<FirstRunAppPick>(), new List<string>());
    }
}
