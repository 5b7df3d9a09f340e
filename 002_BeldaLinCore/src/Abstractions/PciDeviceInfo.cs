namespace BeldaLin.Core.Abstractions;

/// <summary>
/// MsiSupported and SupportsMsi are separate values: State and IsMsiEnabled read only MsiSupported,
/// so null gives NotSet and IsMsiEnabled false, 0 gives Off, and any other value, negatives
/// included, counts as On.
/// </summary>
public record PciDeviceInfo(
    string InstanceId,
    string FriendlyName,
    string Class,
    int? MsiSupported = null,
    string? Service = null,
    bool? SupportsMsi = null)
{
    /// <summary>
    /// Composite MSI state: if MsiSupported is unknown return NotSet; if 0 return Off; else On.
    /// </summary>
    public MsiState State => MsiSupported is null
        ? MsiState.NotSet
        : MsiSupported == 0
            ? MsiState.Off
            : MsiState.On;

    /// <summary>True iff MsiSupported is set and non-zero (MSI mode enabled in the device).</summary>
    public bool IsMsiEnabled => MsiSupported is not null && MsiSupported.Value != 0;
}
