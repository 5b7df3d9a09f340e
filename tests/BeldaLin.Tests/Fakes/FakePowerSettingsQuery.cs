using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakePowerSettingsQuery : IPowerSettingsQuery
{
    public PowerPlanInfo? ActivePlan { get; set; }
    public PowerPlanInfo? GetActivePlan() => ActivePlan;
    /// <summary>Setting values by "subgroup/setting/ac|dc".</summary>
    public Dictionary<string, uint> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    public uint? ReadValue(string subgroupGuid, string settingGuid, bool ac) =>
        Values.TryGetValue($"{subgroupGuid}/{settingGuid}/{(ac ? "ac" : "dc")}", out var v) ? v : null;
}
