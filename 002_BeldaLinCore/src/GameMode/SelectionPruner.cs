namespace BeldaLin.Core.GameMode;

/// <summary>
/// Drops app selections whose executable no longer exists, before the config is applied, and reports what it
/// skipped.
/// </summary>
public static class SelectionPruner
{
    /// <remarks>Clones first, so the caller's selections are not mutated.</remarks>
    public static (GameModeConfig Config, List<string> Notes) Prune(GameModeConfig config, Func<string, bool> fileExists)
    {
        var c = SelectionProfileStore.Clone(config);
        var notes = new List<string>();

        bool Keep(string path, string name)
        {
            // An empty path has nothing to check, so it is kept rather than reported.
            if (string.IsNullOrWhiteSpace(path) || fileExists(path))
            {
                return true;
            }

            // The note uses the display name and falls back to the path when the name is blank.
            notes.Add("Skipped '" + (string.IsNullOrWhiteSpace(name) ? path : name) + "': not found on this PC any more");
            return false;
        }

        c.Selections.CageApps = c.Selections.CageApps.Where(s => Keep(s.Path, s.Name)).ToList();
        c.Selections.CloseApps = c.Selections.CloseApps.Where(s => Keep(s.Path, s.Name)).ToList();
        c.Selections.FreezeApps = c.Selections.FreezeApps.Where(s => Keep(s.Path, s.Name)).ToList();
        return (c, notes);
    }
}
