/*
 * Forwards every call to the wrapped FakePowerControl, so a change made through either interface
 * shows up in the other. The subgroup argument is passed on, but FakePowerControl's key ignores
 * it.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>The same power state as a FakePowerControl, seen through IPowerSettings.</summary>
public sealed class FakePowerSettings(FakePowerControl power) : IPowerSettings
{
    public string? GetActiveScheme() => power.Active;
    public void SetActive(string schemeGuid) => power.Active = schemeGuid;
    public uint? GetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac) => power.GetValue(schemeGuid, subgroupGuid, settingGuid, ac);
    public void SetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac, uint value) => power.SetValue(schemeGuid, subgroupGuid, settingGuid, ac, value);
}
