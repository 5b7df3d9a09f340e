namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Per-endpoint levels plus a parallel list of per-app audio sessions.
/// </summary>
public interface IAudioLevels
{
    /// <summary>Peak level/mute state of one endpoint, by its full device id.</summary>
    AudioLevel GetLevel(string endpointId);

    /// <summary>Set an endpoint's master volume scalar (0.0-1.0).</summary>
    bool SetVolume(string endpointId, float volume);

    /// <summary>Mute or unmute an endpoint.</summary>
    bool SetMuted(string endpointId, bool muted);

    /// <summary>
    /// Active sessions on a render endpoint. Empty list if nothing is
    /// playing audio through this endpoint right now.
    /// </summary>
    IReadOnlyList<AudioSessionInfo> ListSessions(string renderEndpointId);

    /// <summary>Set one session's volume scalar (0.0-1.0), by session Key.</summary>
    bool SetSessionVolume(string renderEndpointId, string sessionKey, float volume);

    /// <summary>Mute or unmute one session, by session Key.</summary>
    bool SetSessionMuted(string renderEndpointId, string sessionKey, bool muted);
}
