/*
 * Builds a GameModeConfig from the editor. The settings are copied across, then the app lists are
 * filled in a fixed order (Cage, Close, Freeze) and the services come last. Each list takes its
 * own selected, unlocked rows, followed by the selected, unlocked Other rows whose Bucket names
 * that list, and keeps a row only if Wanted accepts it. Wanted's Taken check looks at the lists
 * already filled, so this order is what gives Cage first claim on an app.
 */
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.GameMode;

/// <summary>The Game Mode settings of the editor, as ConfigBuilder takes them.</summary>
public sealed record ConfigSettingsInput(
    bool CageEnabled,
    ulong CageMask,
    string OptionalCageCores,
    bool SwitchPowerPlan,
    string? PowerPlanGuid,
    bool TweakUsbSuspend,
    bool TweakPcieLinkState,
    int CloseDelayMs,
    List<string> Shortcuts,
    bool TimerResolution,
    bool DisableWindowsGameMode,
    bool KeepCoresAwake,
    bool CpuFullSpeed);

/// <summary>
/// Turns the editor's ticked rows and settings into a <see cref="GameModeConfig"/>. Unticked,
/// locked and protected rows are left out; an app in more than one list is kept in the first of
/// Cage, Close, Freeze.
/// </summary>
public static class ConfigBuilder
{
    /// <summary>
    /// NormalizePriority returns the spelling from this list, so " belownormal " becomes
    /// "BelowNormal", while null or "High" becomes "Normal".
    /// </summary>
    public static readonly IReadOnlyList<string> Priorities = new[] { "Normal", "BelowNormal", "Idle" };

    /// <summary>One of <see cref="Priorities"/>; anything else is "Normal".</summary>
    public static string NormalizePriority(string? priority)
        => Priorities.FirstOrDefault(p => string.Equals(p, priority?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Normal";

    /// <summary>Whether the config ticks any app or service for Game Mode to act on.</summary>
    public static bool HasAnySelection(GameModeConfig? config)
    {
        // A null config, null Selections or null lists all count as no selection.
        var s = config?.Selections;
        return s is not null && (s.CageApps is { Count: > 0 } || s.CloseApps is { Count: > 0 }
            || s.FreezeApps is { Count: > 0 } || s.Services is { Count: > 0 });
    }

    /// <param name="otherApps">Rows whose Bucket ("Cage", "Close" or "Freeze") says which list they join.</param>
    public static GameModeConfig Build(
        IEnumerable<CageAppRowInput>? cageApps,
        IEnumerable<ProcessRowInput>? closeApps,
        IEnumerable<ProcessRowInput>? freezeApps,
        IEnumerable<OtherAppRowInput>? otherApps,
        IEnumerable<ServiceRowInput>? services,
        ConfigSettingsInput settings,
        ProtectionPolicy policy)
    {
        // A null shortcut list becomes empty and blank entries are dropped; null cage-core text
        // becomes empty.
        var config = new GameModeConfig
        {
            CageEnabled = settings.CageEnabled,
            CageMask = settings.CageMask,
            CageCoresText = settings.OptionalCageCores ?? string.Empty,
            SwitchPowerPlan = settings.SwitchPowerPlan,
            PowerPlanGuid = settings.PowerPlanGuid,
            TweakUsbSuspend = settings.TweakUsbSuspend,
            TweakPcieLinkState = settings.TweakPcieLinkState,
            CloseDelayMs = settings.CloseDelayMs,
            ShortcutsToOpen = (settings.Shortcuts ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList(),
            TimerResolution = settings.TimerResolution,
            DisableWindowsGameMode = settings.DisableWindowsGameMode,
            KeepCoresAwake = settings.KeepCoresAwake,
            CpuFullSpeed = settings.CpuFullSpeed,
        };
        var sel = config.Selections;
        var others = (otherApps ?? []).Where(o => o.IsSelected && !o.IsLocked).ToList();

        // A row without a path is usable only if it has a non-blank name that is not protected by
        // name; a row with a path is checked by its path alone.
        bool Usable(string path, string name) => string.IsNullOrWhiteSpace(path)
            ? !string.IsNullOrWhiteSpace(name) && !policy.IsProtectedName(name)
            : !policy.IsProtectedPath(path);
        // Pathless rows are compared by name against pathless Cage rows only, since Close and
        // Freeze never take a pathless row. Taken also sees the list being filled, so a repeated
        // path in one list is kept once, and an app ticked for both Cage and Close stays only in
        // Cage.
        bool Taken(string path, string name) => string.IsNullOrWhiteSpace(path)
            ? sel.CageApps.Any(c => string.IsNullOrWhiteSpace(c.Path) && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
            : sel.CageApps.Any(c => PathMatcher.SamePath(c.Path, path)) || sel.CloseApps.Any(c => PathMatcher.SamePath(c.Path, path))
              || sel.FreezeApps.Any(c => PathMatcher.SamePath(c.Path, path));
        bool Wanted(string path, string name, bool needsPath)
            => (!needsPath || !string.IsNullOrWhiteSpace(path)) && Usable(path, name) && !Taken(path, name);

        // Priority is cast to string? so both sources yield the same tuple type.
        var cages = (cageApps ?? []).Where(r => r.IsSelected && !r.IsLocked).Select(r => (r.Path, r.Name, (string?)r.Priority, r.EcoQoS))
            .Concat(others.Where(o => IsBucket(o, "Cage")).Select(o => (o.Path, o.Name, o.Priority, o.EcoQoS)));
        // Cage rows may come without a path; a null path or name is stored as an empty string.
        foreach (var (path, name, priority, eco) in cages)
            if (Wanted(path, name, needsPath: false))
                sel.CageApps.Add(new CageAppSelection { Path = path ?? string.Empty, Name = name ?? string.Empty, Priority = NormalizePriority(priority), EcoQoS = eco });

        var closes = (closeApps ?? []).Where(r => r.IsSelected && !r.IsLocked).Select(r => (r.Path, r.Name, r.ReopenAfter))
            .Concat(others.Where(o => IsBucket(o, "Close")).Select(o => (o.Path, o.Name, o.ReopenAfter)));
        // needsPath drops Close rows with a blank path.
        foreach (var (path, name, reopen) in closes)
            if (Wanted(path, name, needsPath: true))
                sel.CloseApps.Add(new CloseAppSelection { Path = path, Name = name ?? string.Empty, ReopenAfter = reopen });

        var freezes = (freezeApps ?? []).Where(r => r.IsSelected && !r.IsLocked).Select(r => (r.Path, r.Name))
            .Concat(others.Where(o => IsBucket(o, "Freeze")).Select(o => (o.Path, o.Name)));
        foreach (var (path, name) in freezes)
            if (Wanted(path, name, needsPath: true))
                sel.FreezeApps.Add(new FreezeAppSelection { Path = path, Name = name ?? string.Empty });

        // Services skip the policy and Taken checks; names are trimmed, and repeated names,
        // ignoring case, are added once.
        foreach (var name in (services ?? []).Where(s => s.IsSelected && !string.IsNullOrWhiteSpace(s.Name))
                     .Select(s => s.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            sel.Services.Add(new ServiceSelection { Name = name });

        return config;
    }

    /// <summary>
    /// A null Bucket matches no list, so such an Other row is left out.
    /// </summary>
    private static bool IsBucket(OtherAppRowInput row, string bucket)
        => string.Equals(row.Bucket?.Trim(), bucket, StringComparison.OrdinalIgnoreCase);
}
