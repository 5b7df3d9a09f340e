namespace BeldaLin.Core.Abstractions;

/// <summary>
/// WMI queries, each bounded by a timeout.
/// </summary>
public interface IWmiQuery
{
    /// <summary>The rows of <paramref name="query"/> in <paramref name="scope"/>, as property maps.</summary>
    Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(
        string scope,
        string query,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);

    /// <summary>A device's properties by key, as Device Manager reads them; empty when unreadable.</summary>
    Task<IReadOnlyDictionary<string, string>> GetDevicePropertiesAsync(
        string deviceId,
        IReadOnlyList<string> propertyKeys,
        CancellationToken cancellationToken = default);
}
