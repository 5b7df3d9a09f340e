/*
 * Returns the active plan and the setting values a test presets; ReadValue gives null for any key
 * not in Values.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakePowerSettingsQuery : IPowerSettingsQuery
{
    public PowerPlanInfo? ActivePlan { get; set; }
    public PowerPlanInfo? GetActivePlan() => ActivePlan;
    /// <summary>Setting values by "subgroup/setting/ac|dc".</summary>
    public Dictionary<string, uint> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This key has no scheme and uses lowercase ac/dc, unlike FakePowerControl.Key: ("sub", "set",
    /// false) gives "sub/set/dc".
    /// </summary>
    public static string Key(string subgroup, string setting, bool ac) => $"{subgroup}/{setting}/{(ac ? "ac" : "dc")}";
    public uint? ReadValue(string subgroupGuid, string settingGuid, bool ac) =>
        Values.TryGetValue(Key(subgroupGuid, settingGuid, ac), out var v) ? v : null;
}
