/*
 * Declares the foreground-window probe and the sleep reason and sensitivity types.
 */
namespace BeldaLin.Core.Sleep;

public interface IForegroundProbe
{
    ForegroundWindowInfo Get();
    bool HasVisibleWindow(int pid);
}

/// <summary>
/// Powers of two, so reasons combine with bitwise OR; None is zero.
/// </summary>
[Flags]
public enum SleepReason { None = 0, KnownGame = 1, Fullscreen = 2, Load = 4 }

public enum SleepSensitivity { Low, Normal, High }
