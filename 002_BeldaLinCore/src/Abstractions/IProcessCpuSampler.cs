namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Holds a persistent sampling session between samples so that per-process
/// attribution carries over from one call to the next.
/// </summary>
public interface IProcessCpuSampler
{
    /// <summary>
    /// Starts the persistent session that SampleTopConsumer relies on; attribution only carries
    /// over between calls made while it stays open.
    /// </summary>
    void Open();
    /// <summary>
    /// Ends the session, so the next sample after reopening has no prior call to compare against.
    /// </summary>
    void Close();

    /// <summary>
    /// Returns the top non-excluded CPU consumer since the previous call,
    /// or null if no usable data is available.
    /// </summary>
    TopProcess? SampleTopConsumer(Func<string, int, bool> isExcluded);

    /// <summary>
    /// The process paging most aggressively to disk (page faults/sec)
    /// from the most recent <see cref="SampleTopConsumer"/> pass.
    /// Null unless an implementation provides it.
    /// </summary>
    TopPager? LastTopPager => null;
}
