namespace BeldaLin.Core.Performance;

/// <summary>
/// Best-effort, idempotent removal of the legacy PresentMon 2.x per-user installation that
/// earlier builds dropped under <c>%LocalAppData%\AldaBex Hub\tools\PresentMon\</c>.
/// The data-collector approach no longer needs any bundled PresentMon binary, so anything
/// left over from a pre-upgrade install is dead disk usage. Safe to call repeatedly —
/// subsequent calls are a no-op once the folder is gone.
/// </summary>
public static class LegacyPresentMonCleanup
{
    /// <summary>
    /// Recursively delete <c>&lt;appDataFolder&gt;\tools\PresentMon\</c> if it exists. Also
    /// removes the now-empty <c>tools</c> parent when nothing else is in it. Returns true
    /// when there is nothing left to do (either we removed something or nothing was there);
    /// false on unexpected exceptions (the caller treats this as "try again later").
    /// </summary>
    public static bool RunOnce(string appDataFolder)
    {
        try
        {
            // A blank folder yields false rather than resolving "tools" against the working
            // directory.
            if (string.IsNullOrWhiteSpace(appDataFolder)) return false;
            var toolsDir = Path.Combine(appDataFolder, "tools");
            var presentMonDir = Path.Combine(toolsDir, "PresentMon");
            // Already absent counts as done, which makes repeated calls return true with no work.
            if (!Directory.Exists(presentMonDir)) return true;
            Directory.Delete(presentMonDir, recursive: true);

            // Best-effort: drop the now-empty tools parent so we leave behind nothing
            // observable in Explorer. Only remove it if there is nothing else there.
            try
            {
                // Only an empty tools folder is removed, so anything else stored there is left in
                // place.
                if (Directory.Exists(toolsDir)
                    && !Directory.EnumerateFileSystemEntries(toolsDir).Any())
                {
                    Directory.Delete(toolsDir);
                }
            }
            catch { /* a leftover empty folder is harmless */ }
            return true;
        }
        catch
        {
            // Any failure, including locked files during the recursive delete, reports false so
            // the caller can retry; a partial delete is finished on the next call.
            return false;
        }
    }
}
