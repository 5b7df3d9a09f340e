namespace BeldaLin.Core.Abstractions;

/// <summary>
/// A PCI device's MSISupported value, by device instance id.
/// </summary>
public interface IMsiRegistry
{
    /// <summary>Null when the value is absent.</summary>
    int? GetMsiSupported(string instanceId);
    bool SetMsiSupported(string instanceId, int value);
    bool DeleteMsiSupported(string instanceId);
}

/// <summary>A device's MSI mode: no value set, off (0) or on.</summary>
public enum MsiState
{
    NotSet,
    Off,
    On,
}
