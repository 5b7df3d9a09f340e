/*
 * Gives volume and mute control over audio endpoints and their per-process sessions. Every call
 * goes through WithDevice, which opens a fresh enumerator and device, acts only on an active
 * device, and turns COM or invalid-operation errors into default: null for reads, false for
 * writes. Session calls also go through WithSessions, which refreshes the list, keeps the
 * unexpired sessions and disposes them once the delegate returns. Sessions are keyed by the
 * process id as decimal text, so ListSessions and the session setters agree on the key.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IAudioLevels over Windows Core Audio through NAudio: an endpoint's master volume and mute, and
/// its sessions grouped by process (the session key is the process id). Reads give null or an
/// empty list and writes false when the device is gone or Windows refuses.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealAudioLevels : IAudioLevels
{
    public AudioLevel GetLevel(string endpointId) =>
        WithDevice(endpointId, d => new AudioLevel(d.AudioEndpointVolume.MasterVolumeLevelScalar, d.AudioEndpointVolume.Mute))!;

    /// <summary>
    /// Out-of-range input is clamped, so 1.3 becomes 1.0 and -0.2 becomes 0.
    /// </summary>
    public bool SetVolume(string endpointId, float volume) =>
        WithDevice(endpointId, d => { d.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(volume, 0f, 1f); return true; });

    public bool SetMuted(string endpointId, bool muted) =>
        WithDevice(endpointId, d => { d.AudioEndpointVolume.Mute = muted; return true; });

    /// <summary>
    /// A process with several sessions shows once, described from its first session; a missing or
    /// inactive device gives an empty list.
    /// </summary>
    public IReadOnlyList<AudioSessionInfo> ListSessions(string renderEndpointId) =>
        WithSessions(renderEndpointId, sessions => sessions
            .GroupBy(s => s.GetProcessID)
            .Select(g => Describe((int)g.Key, g.First()))
            .ToList()) ?? new List<AudioSessionInfo>();

    public bool SetSessionVolume(string renderEndpointId, string sessionKey, float volume) =>
        ForSession(renderEndpointId, sessionKey, v => v.Volume = Math.Clamp(volume, 0f, 1f));

    public bool SetSessionMuted(string renderEndpointId, string sessionKey, bool muted) =>
        ForSession(renderEndpointId, sessionKey, v => v.Mute = muted);

    /// <summary>Sets every live session of the keyed process; false when it has none.</summary>
    private static bool ForSession(string endpointId, string key, Action<SimpleAudioVolume> set) =>
        WithSessions(endpointId, sessions =>
        {
            // The key is matched against the pid's decimal text, the form Describe gives out, so
            // pid 1234 matches "1234"; every live session of that process is set.
            var mine = sessions.Where(s => s.GetProcessID.ToString() == key).ToList();
            foreach (var s in mine) set(s.SimpleAudioVolume);
            return mine.Count > 0;
        });

    private static AudioSessionInfo Describe(int pid, AudioSessionControl session)
    {
        var volume = session.SimpleAudioVolume;
        if (session.IsSystemSoundsSession)
        {
            return new AudioSessionInfo(pid.ToString(), pid, "System sounds", null, volume.Volume, volume.Mute);
        }
        var name = session.DisplayName;
        // A blank name, or one starting with '@', is replaced by the process name, or by "Process
        // 1234" when the process can't be found or has exited.
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('@'))
        {
            try { using var p = Process.GetProcessById(pid); name = p.ProcessName; }
            catch (ArgumentException) { name = "Process " + pid; }
            catch (InvalidOperationException) { name = "Process " + pid; }
        }
        return new AudioSessionInfo(pid.ToString(), pid, name, ProcessImagePath.TryGet(pid), volume.Volume, volume.Mute);
    }

    /// <summary>Runs <paramref name="read"/> over the endpoint's sessions that have not expired.</summary>
    private static T? WithSessions<T>(string endpointId, Func<List<AudioSessionControl>, T> read) =>
        WithDevice(endpointId, d =>
        {
            var manager = d.AudioSessionManager;
            manager.RefreshSessions();
            var all = manager.Sessions;
            var live = new List<AudioSessionControl>();
            for (var i = 0; i < all.Count; i++)
            {
                var s = all[i];
                if (s.State != AudioSessionState.AudioSessionStateExpired) live.Add(s);
                else s.Dispose();
            }
            // Sessions are disposed once read returns, so read must copy out the values it needs,
            // as Describe does, and not keep the session objects.
            try { return read(live); }
            finally { foreach (var s in live) s.Dispose(); }
        });

    private static T? WithDevice<T>(string endpointId, Func<MMDevice, T> use)
    {
        if (string.IsNullOrEmpty(endpointId)) return default;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(endpointId);
            // A device in any state other than Active gives default without running use.
            return device.State == DeviceState.Active ? use(device) : default;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return default;
        }
    }
}
