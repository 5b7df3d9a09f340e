using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>MSISupported values in memory, by instance id; an absent key is an absent value.</summary>
public sealed class FakeMsiRegistry : IMsiRegistry
{
    public Dictionary<string, int> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int? GetMsiSupported(string instanceId) => Values.TryGetValue(instanceId, out var v) ? v : null;
    public bool SetMsiSupported(string instanceId, int value) { Values[instanceId] = value; return true; }
    public bool DeleteMsiSupported(string instanceId) { Values.Remove(instanceId); return true; }
}
