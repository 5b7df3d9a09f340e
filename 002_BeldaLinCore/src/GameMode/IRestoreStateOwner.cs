namespace BeldaLin.Core.GameMode;

/// <summary>
/// Holds the active Game Mode restore state and lets others change it between its own operations.
/// </summary>
public interface IRestoreStateOwner
{
    /// <summary>
    /// Changes the saved state unless an operation holds it; the Action saves partial progress.
    /// False when refused.
    /// </summary>
    bool TryMutateActiveState(Func<RestoreState, Action, bool> mutate);
}
