using BeldaLin.Core.Protection;

namespace BeldaLin.Core.GameMode;

/// <summary>
/// Game Mode's Save path: merges the config coming back from the editor with the stored one.
/// </summary>
public static class SelectionMerge
{
    /// <summary>
    /// Saving is metadata-only with respect to the Selections lists the UI edits: what came back down is
    /// reflected, but a stored entry the UI never rendered (detection failed, or it is not installed) survives.
    /// </summary>
    /// <remarks>
    /// Display settings round-trip the same way when the editor has not loaded the display panel.
    /// </remarks>
    public static GameModeConfig Merge(GameModeConfig fresh, GameModeConfig? stored,
        IReadOnlyCollection<string> knownAppPaths, IReadOnlyCollection<string> knownServiceNames,
        bool displaysLoaded)
    {
        if (stored is null)
        {
            return fresh;
        }

        // Stored entries are appended only if their path is not among those the UI showed; shown
        // entries the user removed stay removed.
        foreach (var s in stored.Selections.CageApps
            .Where(s => !knownAppPaths.Any(k => PathMatcher.SamePath(k, s.Path))))
        {
            fresh.Selections.CageApps.Add(s);
        }

        foreach (var s in stored.Selections.CloseApps
            .Where(s => !knownAppPaths.Any(k => PathMatcher.SamePath(k, s.Path))))
        {
            fresh.Selections.CloseApps.Add(s);
        }

        foreach (var s in stored.Selections.FreezeApps
            .Where(s => !knownAppPaths.Any(k => PathMatcher.SamePath(k, s.Path))))
        {
            fresh.Selections.FreezeApps.Add(s);
        }

        // Service names compare case-insensitively, matching how ServiceStep keys running
        // services.
        foreach (var s in stored.Selections.Services
            .Where(s => !knownServiceNames.Any(k => string.Equals(k, s.Name, StringComparison.OrdinalIgnoreCase))))
        {
            fresh.Selections.Services.Add(s);
        }

        // Only when the display panel was not loaded and fresh has none; an explicit fresh value
        // always wins.
        if (!displaysLoaded && fresh.DisplayProfile is null)
        {
            fresh.DisplayProfile = stored.DisplayProfile;
        }

        return fresh;
    }
}
