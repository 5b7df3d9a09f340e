/*
 * Passes each IPowerControl call unchanged to PowerSchemes and adds no checks, caching or state of
 * its own. Invalid GUIDs and failed calls behave exactly as PowerSchemes makes them.
 */
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IPowerControl over powrprof: switches the active scheme and writes its setting values.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealPowerControl : IPowerControl
{
    public string? GetActiveSchemeGuid() => PowerSchemes.ActiveGuid();

    public void SetActiveScheme(string schemeGuid) => PowerSchemes.SetActive(schemeGuid);

    /// <summary>
    /// ac selects the AC (mains) value index rather than the DC (battery) one. null passes through
    /// unchanged from PowerSchemes.
    /// </summary>
    public uint? GetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac) =>
        PowerSchemes.ReadValue(schemeGuid, subgroupGuid, settingGuid, ac);

    public void SetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac, uint value) =>
        PowerSchemes.WriteValue(schemeGuid, subgroupGuid, settingGuid, ac, value);
}
