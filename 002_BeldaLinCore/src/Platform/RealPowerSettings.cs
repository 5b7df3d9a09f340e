/*
 * Forwards each IPowerSettings member to the matching PowerSchemes call with the same arguments,
 * so it behaves exactly like RealPowerControl behind a different interface.
 */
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

    /// <summary>
    /// SetActive and SetValue return nothing, so a failure can surface only as an exception from
    /// PowerSchemes.
    /// </summary>
    public void SetActive(string schemeGuid) => PowerSchemes.SetActive(schemeGuid);

    public uint? GetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac) =>
        PowerSchemes.ReadValue(schemeGuid, subgroupGuid, settingGuid, ac);

    public void SetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac, uint value) =>
        PowerSchemes.WriteValue(schemeGuid, subgroupGuid, settingGuid, ac, value);
}
