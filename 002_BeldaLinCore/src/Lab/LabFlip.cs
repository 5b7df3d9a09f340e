using BeldaLin.Core.Abstractions;
using BeldaLin.Core.GameMode;

namespace BeldaLin.Core.Lab;

/// <summary>
/// A Lab A/B flip in progress, kept in the Game Mode restore state: the setting under test and
/// what the flip changed, so Game Mode off or the next start can undo it.
/// </summary>
public class LabFlipState
{
    public AbSetting Setting { get; set; }

    /// <summary>A timer resolution the flip requested and holds; 0 when none.</summary>
    public uint TimerRequested { get; set; }

    /// <summary>A Game Mode timer request the flip released; 0 when none.</summary>
    public uint TimerReleased { get; set; }

    /// <summary>Whether the flip changed Windows Game Mode, and the value before (null = absent).</summary>
    public bool WindowsGameModeSaved { get; set; }
    public int? WindowsGameModeOriginal { get; set; }

    /// <summary>Power values the flip changed, with their earlier values.</summary>
    public List<PowerValueState> PowerValues { get; set; } = new();
}

public static class LabFlipOps
{
    /// <summary>
    /// Undoes what <see cref="RestoreState.LabFlip"/> records, saving through <paramref name="persist"/>
    /// as each part is put back. With <paramref name="entireProfile"/> the record is dropped once
    /// nothing is left to undo, ending the A/B run; otherwise it stays, emptied, for the next flip.
    /// Throws when a power value could not be put back.
    /// </summary>
    public static void Revert(RestoreState state, ITimerResolution? timer, IRegistry? registry, IPowerSettings? power,
        ILogSink log, Action? persist, bool entireProfile = false)
    {
        var flip = state.LabFlip;
        if (flip is null) return;

        if (timer is not null && flip.TimerRequested != 0)
        {
            // A request that can't be released is not held any more (a restart drops it), so it is
            // not retried.
            try { timer.Release(flip.TimerRequested); }
            catch (Exception ex) { log.Log("Warn", "Lab A/B: could not release the tested timer resolution: " + ex.Message); }
            flip.TimerRequested = 0;
            persist?.Invoke();
        }
        if (timer is not null && flip.TimerReleased != 0)
        {
            timer.Request(flip.TimerReleased);
            flip.TimerReleased = 0;
            persist?.Invoke();
        }
        if (registry is not null && flip.WindowsGameModeSaved)
        {
            if (flip.WindowsGameModeOriginal is int original)
                registry.SetDword(WindowsGameModeStep.Hive, WindowsGameModeStep.Key, WindowsGameModeStep.ValueName, original);
            else
                registry.DeleteValue(WindowsGameModeStep.Hive, WindowsGameModeStep.Key, WindowsGameModeStep.ValueName);
            flip.WindowsGameModeSaved = false;
            persist?.Invoke();
        }
        if (power is not null && flip.PowerValues.Count > 0)
        {
            var failed = PowerStep.RestoreValues(power, flip.PowerValues, log);
            persist?.Invoke();
            if (failed > 0) throw new InvalidOperationException($"{failed} tested power setting(s) could not be put back");
        }

        log.Log("Info", $"Lab A/B: {AbSettings.Label(flip.Setting)} put back.");
        var nothingLeft = flip.TimerRequested == 0 && flip.TimerReleased == 0 && !flip.WindowsGameModeSaved && flip.PowerValues.Count == 0;
        if (entireProfile && nothingLeft)
        {
            state.LabFlip = null;
            persist?.Invoke();
        }
    }
}
