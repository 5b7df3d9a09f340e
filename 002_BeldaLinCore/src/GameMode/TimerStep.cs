using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.GameMode;

public static class TimerStep
{
    /// <summary>
    /// Input is in 100-nanosecond units: 5000 gives "0.500 ms", 156250 gives "15.625 ms".
    /// </summary>
    public static string Ms(uint value) => $"{value / 10000.0:0.000} ms";

    public static void Apply(GameModeConfig config, ITimerResolution timer, RestoreState state, ILogSink log)
    {
        if (!config.TimerResolution || timer is null)
        {
            return;
        }

        KeepHonoured(timer, log);
        var info = timer.Query();
        // Max is requested and the granted value, which may differ, is logged and stored as After.
        var requested = timer.Request(info.Max);
        state.Timer = new TimerState { Before = info.Current, Requested = info.Max, After = requested };
        log.Log("Info", "Timer resolution: " + Ms(info.Current) + " -> " + Ms(requested));
    }

    /// <summary>
    /// Re-acquire the timer request after a restart, when a stale restore still
    /// records one. Returns true if a request was re-acquired.
    /// </summary>
    public static bool Rearm(RestoreState state, ITimerResolution timer, ILogSink log)
    {
        if (timer is null || state.Timer is null)
        {
            return false;
        }

        KeepHonoured(timer, log);
        // Re-requests the recorded value, not a fresh Max, so Restore releases the same amount.
        var granted = timer.Request(state.Timer.Requested);
        log.Log("Info", "Timer resolution re-armed after restart: " + Ms(granted));
        return true;
    }

    /// <remarks>
    /// The <c>null</c> guard on both is defence-in-depth — on the normal path the
    /// restore file only has a timer record if <see cref="Apply"/> made one.
    /// </remarks>
    public static void Restore(RestoreState state, ITimerResolution timer, ILogSink log)
    {
        if (timer is null || state.Timer is null)
        {
            return;
        }

        // Releases exactly the amount requested, so the request and release are paired.
        var now = timer.Release(state.Timer.Requested);
        log.Log("Info", "Timer resolution restored: " + Ms(now));
    }

    /// <remarks>
    /// Opts the process out of timer-resolution throttling so the request stays honoured while the window is
    /// minimised. A failure is logged and does not stop the caller.
    /// </remarks>
    private static void KeepHonoured(ITimerResolution timer, ILogSink log)
    {
        try
        {
            timer.KeepHonouredWhenMinimized();
        }
        catch (Exception ex)
        {
            log.Log("Warn", "Could not opt out of timer throttling: " + ex.Message);
        }
    }
}
