using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakePowerControl : IPowerControl
{
    public string? Active { get; set; }
    public string? GetActiveSchemeGuid() => Active;
    public void SetActiveScheme(string schemeGuid) => Active = schemeGuid;
    /// <summary>Setting values by "subgroup/setting/ac|dc".</summary>
    public Dictionary<string, uint> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    public uint? ReadValue(string subgroupGuid, string settingGuid, bool ac) =>
        Values.TryGetValue($"{subgroupGuid}/{settingGuid}/{(ac ? "ac" : "dc")}", out var v) ? v : null;
    public void WriteValue(string subgroupGuid, string settingGuid, bool ac, uint value) =>
        Values[$"{subgroupGuid}/{settingGuid}/{(ac ? "ac" : "dc")}"] = value;
}
