/*
 * Holds endpoint levels in a dictionary; changes to volume and mute replace the stored record with
 * a copy made by `with`. Sessions are always empty and session writes always fail.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Endpoint levels in memory, by endpoint id; an unknown endpoint reads null and refuses writes.</summary>
public sealed class FakeAudioLevels : IAudioLevels
{
    public Dictionary<string, AudioLevel> Levels { get; } = new();

    public AudioLevel GetLevel(string endpointId) => Levels.GetValueOrDefault(endpointId)!;
    public bool SetVolume(string endpointId, float volume) => Set(endpointId, l => l with { Volume = volume });
    public bool SetMuted(string endpointId, bool muted) => Set(endpointId, l => l with { Muted = muted });
    public IReadOnlyList<AudioSessionInfo> ListSessions(string renderEndpointId) => Array.Empty<AudioSessionInfo>();
    public bool SetSessionVolume(string renderEndpointId, string sessionKey, float volume) => false;
    public bool SetSessionMuted(string renderEndpointId, string sessionKey, bool muted) => false;

    /// <summary>
    /// Shared by both setters: it fails for an unknown id and otherwise stores the changed copy in
    /// place of the old one.
    /// </summary>
    private bool Set(string id, Func<AudioLevel, AudioLevel> change)
    {
        if (!Levels.TryGetValue(id, out var level)) return false;
        Levels[id] = change(level);
        return true;
    }
}
