namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The active power scheme, by GUID.
/// </summary>
public interface IPowerControl
{
    string? GetActiveSchemeGuid();
    void SetActiveScheme(string schemeGuid);
}
