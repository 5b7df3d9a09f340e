namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The Recycle Bin of every drive.
/// </summary>
public interface IRecycleBin
{
    /// <summary>Total size in bytes and number of items, or null when it can't be read.</summary>
    (long SizeBytes, long ItemCount)? Query();
    /// <summary>Empties it for good, with no prompt; false when that fails.</summary>
    bool Empty();
}
