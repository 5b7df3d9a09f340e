/*
 * Picks the intro phase from elapsed time: Running while the scan runs or before max(1500 ms,
 * lights duration), then Complete, and Done 800 ms after completeShownAtMs once that is set.
 */
namespace BeldaLin.App.Views;

using System;

public static class IntroTiming
{
    public const int MinIntroMs = 1500;
    public const int CompleteHoldMs = 800;
    public const int BarFadeMs = 300;

    public static IntroPhase Evaluate(int elapsedMs, bool scanActive, int lightsMs, int? completeShownAtMs)
    {
        if (completeShownAtMs is { } shownAt)
        {
            return elapsedMs - shownAt < CompleteHoldMs ? IntroPhase.Complete : IntroPhase.Done;
        }
        var awaiting = scanActive || elapsedMs < Math.Max(MinIntroMs, lightsMs);
        return awaiting ? IntroPhase.Running : IntroPhase.Complete;
    }
}
