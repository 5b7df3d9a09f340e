/*
 * Keeps audio endpoints per flow and default endpoint ids per flow and role, where setting a
 * default finds the endpoint's flow by its id.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeAudioDefaults : IAudioDefaults
{
    /// <summary>
    /// Both flows start with an empty list, so ListActive never misses a key.
    /// </summary>
    public Dictionary<AudioFlow, List<AudioEndpoint>> Endpoints { get; } = new() { [AudioFlow.Render] = new(), [AudioFlow.Capture] = new() };
    public Dictionary<(AudioFlow, AudioRole), string> Defaults { get; } = new();

    public IReadOnlyList<AudioEndpoint> ListActive(AudioFlow flow) => Endpoints[flow];
    /// <summary>
    /// A flow and role with no default read as an empty string.
    /// </summary>
    public string GetDefaultId(AudioFlow flow, AudioRole role) => Defaults.GetValueOrDefault((flow, role), string.Empty);

    public bool SetDefault(string endpointId, AudioRole role)
    {
        // The first flow whose list holds the id takes the default; an id in no list sets nothing
        // and returns false.
        foreach (var (flow, list) in Endpoints)
        {
            if (list.Any(e => e.Id == endpointId)) { Defaults[(flow, role)] = endpointId; return true; }
        }
        return false;
    }
}
