namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The busiest GPU engine's load, read between Open and Close.
/// </summary>
public interface IGpuLoadReader
{
    void Open();
    void Close();
    /// <summary>0-100, or null when there is no reading yet.</summary>
    double? ReadPercent();
}
