namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The PC's main parts for the dashboard.
/// </summary>
public interface IPcPartsProvider
{
    Task<PcParts> GetPartsAsync(CancellationToken cancellationToken = default);
}
