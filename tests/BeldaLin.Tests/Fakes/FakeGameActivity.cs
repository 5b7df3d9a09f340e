/*
 * Activity flags set by the test; the combined flag is true when either a game runs or Game Mode
 * is on.
 */
using BeldaLin.Core.Games;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeGameActivity : IGameActivity
{
    public bool IsGameRunning { get; set; }
    public bool GameModeOn { get; set; }
    public bool IsGameOrGameModeActive => IsGameRunning || GameModeOn;
}
