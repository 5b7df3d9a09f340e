namespace BeldaLin.Core.GameMode;

/// <summary>The outcome of <c>--restore-only</c>: the exit code for the uninstaller and why.</summary>
public sealed record RestoreOnlyResult(int ExitCode, string Message);

/// <summary>
/// The headless restore the uninstaller runs: puts back what Game Mode changed, when it is on,
/// and answers with an exit code. Never throws.
/// </summary>
public static class RestoreOnly
{
    /// <summary>Game Mode was off, or everything was put back.</summary>
    public const int ExitOk = 0;
    /// <summary>The restore could not run.</summary>
    public const int ExitFailed = 1;
    /// <summary>Some steps could not be put back; they stay on file.</summary>
    public const int ExitIncomplete = 2;
    /// <summary>The hub is running and owns Game Mode; nothing was touched.</summary>
    public const int ExitHubRunning = 3;

    public static RestoreOnlyResult Run(Func<bool> isGameModeOn, Func<GameModeResult> turnOffForUninstall, Func<bool> isOtherHubRunning)
    {
        try
        {
            if (!isGameModeOn()) return new RestoreOnlyResult(ExitOk, "Game Mode is off; nothing to restore.");
            if (isOtherHubRunning()) return new RestoreOnlyResult(ExitHubRunning, "BeldaLin is running; close it to restore Game Mode.");
            var result = turnOffForUninstall();
            return new RestoreOnlyResult(result.Success ? ExitOk : ExitIncomplete, result.Message);
        }
        catch (Exception ex)
        {
            return new RestoreOnlyResult(ExitFailed, ex.Message);
        }
    }
}
