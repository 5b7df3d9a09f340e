namespace BeldaLin.Core.Display;

/// <summary>
/// One-shot countdown for a pending display change; disposing the handle cancels it before it fires.
/// </summary>
public interface IRevertTimer
{
    IDisposable Start(TimeSpan delay, Action onElapsed);
}
