namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Detects which window is in the foreground whenever it changes.
/// </summary>
public interface IForegroundHook : IDisposable
{
    /// <summary>
    /// Begin observing. The callback receives the new foreground window handle
    /// on its own thread whenever the foreground window changes.
    /// </summary>
    /// <param name="onForegroundChanged">
    /// Invoked with the new foreground window handle.
    /// </param>
    /// <returns>False if the hook could not be installed.</returns>
    bool Start(Action<nint> onForegroundChanged);

    /// <summary>Stop observing. Safe to call from any thread.</summary>
    void Stop();
}
