namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Power plan setting values (the AC or DC value index of a setting in a scheme), by GUID.
/// </summary>
public interface IPowerValues
{
    /// <summary>Null when the value can't be read.</summary>
    uint? GetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac);

    /// <summary>Writes the value and re-applies the scheme when it is the active one; throws when Windows refuses.</summary>
    void SetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac, uint value);
}
