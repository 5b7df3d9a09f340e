namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The installed GPUs and their driver versions.
/// </summary>
public interface IGpuDriverQuery
{
    IReadOnlyList<GpuDriverInfo> GetGpuDrivers();
}
