namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The active power scheme, by GUID, and the setting values of that scheme (subgroup and
/// setting GUIDs as powercfg shows them).
/// </summary>
public interface IPowerControl
{
    string? GetActiveSchemeGuid();
    void SetActiveScheme(string schemeGuid);
    /// <summary>A setting's value in the active scheme, on mains (ac) or battery; null when the scheme lacks it.</summary>
    uint? ReadValue(string subgroupGuid, string settingGuid, bool ac);
    /// <summary>Writes a setting's value into the active scheme, in force at once; throws when Windows refuses.</summary>
    void WriteValue(string subgroupGuid, string settingGuid, bool ac, uint value);
}
