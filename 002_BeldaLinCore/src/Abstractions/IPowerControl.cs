namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The active power scheme, by GUID, and its setting values.
/// </summary>
public interface IPowerControl : IPowerValues
{
    string? GetActiveSchemeGuid();
    void SetActiveScheme(string schemeGuid);
}
