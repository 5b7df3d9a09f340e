using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IPowerSettingsQuery over powrprof: the active plan and the values of its settings.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealPowerSettingsQuery : IPowerSettingsQuery
{
    public PowerPlanInfo? GetActivePlan()
    {
        var active = PowerSchemes.ActiveGuid();
        return active == null ? null : new PowerPlanInfo(active, PowerSchemes.FriendlyName(active), true);
    }

    public uint? ReadValue(string subgroupGuid, string settingGuid, bool ac) =>
        PowerSchemes.ReadValue(null, subgroupGuid, settingGuid, ac);
}
