using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.GameMode;

public static class StartupResume
{
    /// <summary>Best-effort resume of any frozen process recorded in the restore file, run when the app starts.</summary>
    /// <remarks>
    /// Returns the PIDs that could not be resumed; those stay recorded in the restore file.
    /// </remarks>
    public static List<int> ResumeFrozen(RestoreStore restoreStore, IProcessControl processControl, ILogSink log)
    {
        try
        {
            var failures = new List<int>();
            restoreStore.Update(state =>
            {
                if (state.FrozenProcesses.Count == 0)
                {
                    return false;
                }

                failures = FreezeStep.Restore(state, processControl, log);
                // Only PIDs that failed to resume stay recorded, for the next attempt.
                state.FrozenProcesses.RemoveAll(f => !failures.Contains(f.Pid));
                log.Log("Info", $"Emergency resume completed with {failures.Count} failure(s).");
                return true;
            });

            // Stays empty when there was nothing frozen, because the callback returned before
            // assigning it.
            return failures;
        }
        catch (Exception ex)
        {
            log.Log("Error", "Emergency resume failed: " + ex.Message);
            return new List<int>();
        }
    }
}
