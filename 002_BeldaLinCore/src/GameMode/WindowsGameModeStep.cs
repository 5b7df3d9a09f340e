/*
 * Turns off automatic Windows Game Mode through one per-user registry DWORD and later puts it
 * back. Apply records the prior value (null when absent) in the restore state and persists it
 * before writing 0. Restore writes that value back, or deletes the value when none existed.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.GameMode;

public static class WindowsGameModeStep
{
    public const string Hive = "HKCU";
    public const string Key = "Software\\Microsoft\\GameBar";
    public const string ValueName = "AutoGameModeEnabled";

    /// <remarks>
    /// The original value (or its absence) is recorded and persisted before the setting is changed.
    /// </remarks>
    public static void Apply(GameModeConfig config, IRegistry registry, RestoreState state, ILogSink log, Action? persist = null)
    {
        if (!config.DisableWindowsGameMode || registry is null)
        {
            return;
        }

        state.WindowsGameMode = new WindowsGameModeState
        {
            Original = registry.GetDword(Hive, Key, ValueName),
            Saved = true,
        };
        // Persisting before the write means a crash right after SetDword still leaves the original
        // on disk for Restore.
        persist?.Invoke();
        registry.SetDword(Hive, Key, ValueName, 0);
        log.Log("Info", "Turned off Windows Game Mode.");
    }

    public static void Restore(RestoreState state, IRegistry registry, ILogSink log)
    {
        if (registry is null || state.WindowsGameMode is not { Saved: true } record)
        {
            return;
        }

        if (record.Original is int original)
        {
            registry.SetDword(Hive, Key, ValueName, original);
            log.Log("Info", $"Restored Windows Game Mode setting ({original}).");
        }
        else
        {
            // A null Original means the value did not exist before Apply, so removing it returns
            // to that state.
            registry.DeleteValue(Hive, Key, ValueName);
            log.Log("Info", "Restored Windows Game Mode setting (default).");
        }
    }
}
