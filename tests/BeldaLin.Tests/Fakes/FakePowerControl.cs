/*
 * Keeps the active plan and per-setting values in plain properties that tests preset and inspect.
 * SetActiveScheme overwrites Active. GetValue and SetValue go through Key, which drops the
 * subgroup, so two subgroups with the same setting name share one entry.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>The active power plan and plan values in memory, keyed "scheme/setting/AC|DC".</summary>
public sealed class FakePowerControl : IPowerControl
{
    public string? Active { get; set; } = "balanced";
    public Dictionary<string, uint> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key("ultimate", "x", true) gives "ultimate/x/AC".
    /// </summary>
    public static string Key(string scheme, string setting, bool ac) => $"{scheme}/{setting}/{(ac ? "AC" : "DC")}";
    public string? GetActiveSchemeGuid() => Active;
    public void SetActiveScheme(string schemeGuid) => Active = schemeGuid;
    public uint? GetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac)
        => Values.TryGetValue(Key(schemeGuid, settingGuid, ac), out var v) ? v : null;
    public void SetValue(string schemeGuid, string subgroupGuid, string settingGuid, bool ac, uint value)
        => Values[Key(schemeGuid, settingGuid, ac)] = value;
}
