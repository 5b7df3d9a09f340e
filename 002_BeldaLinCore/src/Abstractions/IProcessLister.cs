using BeldaLin.Core.Models;

namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Lists the running processes, opening only those the caller allows.
/// </summary>
public interface IProcessLister
{
    /// <summary>
    /// Every process is listed; <paramref name="canOpen"/> (name, pid) and the pids that
    /// <paramref name="neverOpen"/> picks from the unopened rows decide which are opened for
    /// path, start time, memory and version info.
    /// </summary>
    IReadOnlyList<RunningProcess> List(
        Func<string, int, bool>? canOpen = null,
        Func<IReadOnlyList<RunningProcess>, ISet<int>>? neverOpen = null);
}
