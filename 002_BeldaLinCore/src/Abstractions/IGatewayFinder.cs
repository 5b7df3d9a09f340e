namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The default IPv4 gateway.
/// </summary>
public interface IGatewayFinder
{
    /// <summary>The gateway's address, or null when there is none.</summary>
    string? GetDefaultGatewayAddress();
}
