namespace BeldaLin.Core.Games;

/// <summary>
/// Whether a game is being played; jobs that would disturb it wait.
/// </summary>
public interface IGameActivity
{
    bool IsGameRunning { get; }
    bool IsGameOrGameModeActive { get; }
}
