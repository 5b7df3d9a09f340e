namespace BeldaLin.Core.Abstractions;

/// <summary>
/// A quick list of the running processes that opens none of them.
/// </summary>
public interface IProcessSnapshot
{
    /// <summary>Pid, parent, image name and, where known, the start time of each process.</summary>
    IReadOnlyList<ProcSnap> Snapshot();
}
