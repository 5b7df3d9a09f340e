namespace BeldaLin.Core.Games;

/// <summary>A game is running, or Game Mode is on; both are read at each query.</summary>
public sealed class GameActivity : IGameActivity
{
    private readonly Func<bool> _isGameRunning;
    private readonly Func<bool> _isGameModeOn;

    public GameActivity(GameWatcher watcher, Func<bool> isGameModeOn)
        : this(() => watcher.IsGameRunning, isGameModeOn)
    {
        ArgumentNullException.ThrowIfNull(watcher);
    }

    public GameActivity(Func<bool> isGameRunning, Func<bool> isGameModeOn)
    {
        _isGameRunning = isGameRunning ?? throw new ArgumentNullException(nameof(isGameRunning));
        _isGameModeOn = isGameModeOn ?? throw new ArgumentNullException(nameof(isGameModeOn));
    }

    public bool IsGameRunning => _isGameRunning();

    public bool IsGameOrGameModeActive => IsGameRunning || _isGameModeOn();
}
