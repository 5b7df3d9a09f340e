/*
 * Records and changes the default audio devices and levels for both output and mic, then puts them
 * back. Apply goes through each flow in turn. It checks that the wanted device is still active,
 * records the per-role defaults and levels it is about to change into an AudioRestoreState, and
 * queues each change as a closure. Only when something was queued does it hand the record to the
 * state, call persist, and then run the closures. Restore reads that record back, skips devices
 * that are no longer active, and resets levels before defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Audio;

namespace BeldaLin.Core.GameMode
{
    /// <summary>
    /// Game Mode's audio step: applies a profile's audio devices and levels, and restores what it recorded.
    /// </summary>
    public static class AudioStep
    {
        /// <summary>
        /// Each flow's default is checked, set and recorded once per role, in this order.
        /// </summary>
        static readonly AudioRole[] AllRoles = { AudioRole.Console, AudioRole.Multimedia, AudioRole.Communications };

        /// <summary>
        /// Applies a profile's audio section, recording the PC's state into <paramref name="state"/>
        /// first. <paramref name="persist"/> is called once the state is recorded and before anything changes.
        /// </summary>
        public static void Apply(AudioProfile profile, IAudioDefaults defaults, IAudioLevels levels, RestoreState state, ILogSink log, Action persist = null)
        {
            // Returning here leaves state.Audio untouched and never calls persist.
            if (profile == null || defaults == null || levels == null) return;
            var audio = new AudioRestoreState();
            // Changes wait in this list so the full record can be stored and persisted before the
            // PC is touched.
            var changes = new List<Action>();

            foreach (var flow in new[] { AudioFlow.Render, AudioFlow.Capture })
            {
                bool isRender = flow == AudioFlow.Render;
                string label = isRender ? "output" : "mic";
                string wanted = isRender ? profile.OutputId : profile.MicId;
                float? wantedVolume = isRender ? profile.MasterVolume : profile.MicLevel;
                bool? wantedMute = isRender ? profile.Muted : profile.MicMuted;
                var active = defaults.ListActive(flow);

                // A null endpoint field means "leave the device". An id the PC no longer has is the
                // same as no device: leave it, and don't touch that device's level either.
                string targetId = null;
                if (!string.IsNullOrWhiteSpace(wanted))
                {
                    if (active.Any(e => e.Id == wanted)) targetId = wanted;
                    else
                    {
                        log.Log("Warn", $"Audio profile '{profile.Name}': {label} device not found, skipped.");
                        // Skipping the flow also skips its levels, since they would otherwise land
                        // on a device the profile didn't choose.
                        continue;
                    }
                }

                // When the profile names no device, levels go to the current Console-role default
                // instead.
                string defaultId = defaults.GetDefaultId(flow, AudioRole.Console);

                if (targetId != null)
                {
                    var roles = new List<AudioRole>();
                    foreach (var role in AllRoles)
                    {
                        string before = defaults.GetDefaultId(flow, role);
                        // A role already on the target is neither set nor recorded, so Restore
                        // only touches roles Apply changed. For example, if Console and Multimedia
                        // already use the target, only Communications is set.
                        if (before == targetId) continue;
                        roles.Add(role);
                        // A role with no previous default is still set, but nothing is recorded
                        // for it, so Restore leaves it on the new device.
                        if (before != null) audio.Defaults.Add(new AudioDefaultState { Flow = flow, Role = role, EndpointId = before });
                    }
                    if (roles.Count > 0)
                    {
                        string id = targetId;
                        changes.Add(() =>
                        {
                            foreach (var role in roles)
                                if (!defaults.SetDefault(id, role))
                                    log.Log("Warn", $"Audio profile: could not set the {label} device ({role}).");
                            log.Log("Info", $"Audio: {label} device set from profile '{profile.Name}'.");
                        });
                    }
                }

                if (wantedVolume.HasValue || wantedMute.HasValue)
                {
                    // The level is read now, before the queued device change runs, so the target
                    // device's own level is what gets recorded.
                    string endpoint = targetId ?? defaultId;
                    var current = endpoint == null ? null : levels.GetLevel(endpoint);
                    if (endpoint == null || current == null)
                    {
                        log.Log("Warn", $"Audio profile '{profile.Name}': could not read the {label} level, levels skipped.");
                        // A device change queued above for this flow still runs; only this flow's
                        // levels are skipped.
                        continue;
                    }
                    // Only the parts the profile sets are recorded; a null Volume or Muted tells
                    // Restore to leave that part alone.
                    audio.Volumes.Add(new AudioVolumeState
                    {
                        Flow = flow,
                        EndpointId = endpoint,
                        Volume = wantedVolume.HasValue ? current.Volume : (float?)null,
                        Muted = wantedMute.HasValue ? current.Muted : (bool?)null,
                    });
                    // The wanted volume is kept within 0 to 1, so 1.3 becomes 1 and -0.2 becomes
                    // 0. The recorded volume is stored as read, without clamping.
                    float? setVolume = wantedVolume.HasValue ? Math.Clamp(wantedVolume.Value, 0f, 1f) : (float?)null;
                    bool? setMuted = wantedMute;
                    changes.Add(() =>
                    {
                        if (setVolume.HasValue && !levels.SetVolume(endpoint, setVolume.Value))
                            log.Log("Warn", $"Audio profile: could not set the {label} volume.");
                        if (setMuted.HasValue && !levels.SetMuted(endpoint, setMuted.Value))
                            log.Log("Warn", $"Audio profile: could not set the {label} mute.");
                    });
                }
            }

            // With nothing queued, any earlier audio record on the state is kept and persist isn't
            // called.
            if (changes.Count == 0) return;
            audio.Saved = true;
            state.Audio = audio;
            // Persisting before any change means a run that dies partway still leaves a record to
            // restore from.
            persist?.Invoke();
            foreach (var change in changes)
            {
                // A throwing change is logged and the remaining changes still run.
                try { change(); }
                catch (Exception ex) { log.Log("Warn", "Audio profile step failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Restores what <see cref="Apply"/> recorded: the level first, then the device, because
        /// applying the profile changed the device first.
        /// </summary>
        public static void Restore(RestoreState state, IAudioDefaults defaults, IAudioLevels levels, ILogSink log)
        {
            var audio = state.Audio;
            if (audio == null || !audio.Saved || defaults == null || levels == null) return;

            // Each flow's active devices are listed at most once per restore, on first use.
            var activeCache = new Dictionary<AudioFlow, HashSet<string>>();
            bool Exists(AudioFlow flow, string id)
            {
                if (!activeCache.TryGetValue(flow, out var ids))
                {
                    ids = defaults.ListActive(flow).Select(e => e.Id).ToHashSet();
                    activeCache[flow] = ids;
                }
                return ids.Contains(id);
            }

            // Levels come first, reversing Apply, which changed the device before the level.
            foreach (var v in audio.Volumes)
            {
                // A device that is no longer active is skipped rather than written to.
                if (!Exists(v.Flow, v.EndpointId)) { log.Log("Warn", "Audio restore: a recorded device is gone, its level was skipped."); continue; }
                if (v.Volume.HasValue && !levels.SetVolume(v.EndpointId, v.Volume.Value)) log.Log("Warn", "Audio restore: could not restore a volume.");
                if (v.Muted.HasValue && !levels.SetMuted(v.EndpointId, v.Muted.Value)) log.Log("Warn", "Audio restore: could not restore a mute state.");
            }
            // Defaults are restored per recorded role; roles that had no earlier default were
            // never recorded.
            foreach (var d in audio.Defaults)
            {
                if (!Exists(d.Flow, d.EndpointId)) { log.Log("Warn", $"Audio restore: the recorded " + (d.Flow == AudioFlow.Render ? "output" : "mic") + " device is gone, skipped."); continue; }
                if (!defaults.SetDefault(d.EndpointId, d.Role)) log.Log("Warn", "Audio restore: could not restore a default device.");
            }
            log.Log("Info", "Restored audio state.");
        }
    }
}
