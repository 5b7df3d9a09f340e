using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IPowerSettings over powrprof: the active plan and its processor power values.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealPowerSettings : IPowerSettings
{
    public string? GetActiveScheme() => PowerSchemes.ActiveGuid();

    public void SetActive(string schemeGuid) => PowerSchemes.SetActive(schemeGuid);

    public uint? ReadValue(string subgroupGuid, string settingGuid, bool ac) =>
        PowerSchemes.ReadValue(subgroupGuid, settingGuid, ac);

    public void WriteValue(string subgroupGuid, string settingGuid, bool ac, uint value) =>
        PowerSchemes.WriteValue(subgroupGuid, settingGuid, ac, value);
}
