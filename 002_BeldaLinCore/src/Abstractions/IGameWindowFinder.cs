namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Finds the game's main window.
/// </summary>
public interface IGameWindowFinder
{
    /// <summary>The main window of any of <paramref name="pids"/>, or 0 when none is found.</summary>
    nint FindMainWindow(IReadOnlyCollection<int> pids);
}
