namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The active power plan, by GUID, and its setting values. SetActive throws when Windows refuses.
/// </summary>
public interface IPowerSettings : IPowerValues
{
    string? GetActiveScheme();
    void SetActive(string schemeGuid);
}
