using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.GameMode;

/// <summary>
/// Auto Game Mode: when the watcher sees a known game start, Game Mode is turned on with the
/// game's own profile, or else the saved config; when the game has ended, Game Mode is turned off
/// again if Auto Game Mode turned it on.
/// </summary>
public sealed class AutoGameMode
{
    private readonly GameModeEngine _engine;
    private readonly ProfileStore _profiles;
    private readonly Func<GameModeConfig> _loadConfig;
    private readonly GameGuard? _gameGuard;
    private readonly ILogSink? _log;

    public AutoGameMode(GameWatcher watcher, GameModeEngine engine, ProfileStore profiles,
        Func<GameModeConfig> loadConfig, GameGuard? gameGuard = null, ILogSink? log = null)
    {
        ArgumentNullException.ThrowIfNull(watcher);
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _loadConfig = loadConfig ?? throw new ArgumentNullException(nameof(loadConfig));
        _gameGuard = gameGuard;
        _log = log;
        watcher.GameStarted += OnGameStarted;
        watcher.GameStopped += OnGameStopped;
    }

    public bool IsEnabled { get; set; }

    private void OnGameStarted(string exe, int pid)
    {
        // The game's process is guarded whether or not Game Mode starts.
        _gameGuard?.AddGamePid(pid);
        if (!IsEnabled || _engine.IsActive) return;
        if (_profiles.IsExcluded(exe))
        {
            _log?.Log("Info", $"Auto Game Mode: {exe} is excluded; Game Mode not started.");
            return;
        }
        try
        {
            var profile = _profiles.GetProfile(exe);
            var result = _engine.TurnOn(profile?.Config ?? _loadConfig(), startedByAuto: true);
            _log?.Log(result.Success ? "Info" : "Warn",
                $"Auto Game Mode: {exe} started ({(profile is null ? "current settings" : "its profile")}): {result.Message}");
        }
        catch (Exception ex)
        {
            _log?.Log("Error", $"Auto Game Mode could not start Game Mode for {exe}: {ex.Message}");
        }
    }

    private void OnGameStopped()
    {
        if (!_engine.StartedByAuto) return;
        try
        {
            var result = _engine.TurnOff();
            _log?.Log(result.Success ? "Info" : "Warn", "Auto Game Mode: the game ended: " + result.Message);
        }
        catch (Exception ex)
        {
            _log?.Log("Error", "Auto Game Mode could not turn Game Mode off: " + ex.Message);
        }
    }
}
