namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The active power plan, by GUID, and its processor power values (subgroup and setting GUIDs as
/// powercfg shows them). SetActive and WriteValue throw when Windows refuses.
/// </summary>
public interface IPowerSettings
{
    string? GetActiveScheme();
    void SetActive(string schemeGuid);
    /// <summary>A setting's value in the active plan, on mains (ac) or battery; null when the plan lacks it.</summary>
    uint? ReadValue(string subgroupGuid, string settingGuid, bool ac);
    /// <summary>Writes a setting's value into the active plan, in force at once.</summary>
    void WriteValue(string subgroupGuid, string settingGuid, bool ac, uint value);
}
