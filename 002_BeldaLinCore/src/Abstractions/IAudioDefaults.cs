namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Enumeration, default-device state, and default-device assignment for
/// audio endpoints via the Windows Core Audio API.
/// </summary>
public interface IAudioDefaults
{
    /// <summary>Active endpoints for the given flow direction.</summary>
    IReadOnlyList<AudioEndpoint> ListActive(AudioFlow flow);

    /// <summary>
    /// The full device id of the current Windows default for the given flow and role.
    /// </summary>
    string GetDefaultId(AudioFlow flow, AudioRole role);

    /// <summary>
    /// Make the endpoint with the given full device id the default for the given role.
    /// </summary>
    bool SetDefault(string endpointId, AudioRole role);
}
