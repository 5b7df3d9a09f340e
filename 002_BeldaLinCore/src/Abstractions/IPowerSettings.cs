namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The active power plan, by GUID. SetActive throws when Windows refuses.
/// </summary>
public interface IPowerSettings
{
    string? GetActiveScheme();
    void SetActive(string schemeGuid);
}
