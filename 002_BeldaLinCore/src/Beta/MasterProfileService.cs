/*
 * Records the mouse speed and thresholds, the primary display's refresh rate, the four default
 * audio endpoints and the active power plan into one JSON file through the app data store, and
 * later compares each of these against live readings. Capture writes the file. Evaluate reloads it
 * on every call and builds one check per item, adding a restore closure only to drifted items.
 * Check reports those checks without acting, while Enforce runs the closures. Apart from the saved
 * file, no state is kept between calls, and every accessor is read again each time.
 */
using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Beta;

/// <summary>
/// In legacy mode the operator records a known good complete stack and promises never to change
/// it again. This service is that promise. It photographs the mouse acceleration maths, the
/// default audio endpoints, the primary display's refresh rate and the active power plan, then
/// puts any one of them back when it drifts.
///
/// Every accessor the engine is handed is injected, so the compare and the correction loop are
/// testable without Windows.
/// </summary>
public class MasterProfileService
{
    /// <summary>
    /// Pairs a reported check with its restore action. Unknown and Locked results carry a null Fix,
    /// and every Drift built here carries a closure that already holds the values it needs to write
    /// back.
    /// </summary>
    private sealed record Eval(MasterItemCheck Check, Func<MasterItemResult>? Fix);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Capture and TryLoad both pass this same key to the store, so a capture replaces what the
    /// next check reads.
    /// </summary>
    public const string FileName = "master_profile.json";

    private readonly IAppDataStore _store;
    private readonly IMouseSettings _mouse;
    private readonly IDisplayControl _display;
    private readonly IAudioDefaults _audio;
    private readonly IPowerSettings _power;

    public MasterProfileService(
        IAppDataStore store,
        IMouseSettings mouse,
        IDisplayControl display,
        IAudioDefaults audio,
        IPowerSettings power)
    {
        _store = store;
        _mouse = mouse;
        _display = display;
        _audio = audio;
        _power = power;
    }

    /// <summary>Capture the current stack and save it as the master. Nothing else is touched.</summary>
    public MasterCaptureResult Capture()
    {
        // The timestamp is set before any reading, so the returned profile is complete even when
        // the save at the end fails.
        var profile = new MasterProfile { CapturedUtc = DateTime.UtcNow };

        // Each section has its own try, so an exception from one accessor only leaves that
        // property null, and Evaluate reports a null property as not captured.
        try
        {
            var mouse = _mouse.Read();
            if (mouse is not null)
            {
                profile.Mouse = new MouseSnapshot
                {
                    Speed = mouse.Speed,
                    Threshold1 = mouse.Threshold1,
                    Threshold2 = mouse.Threshold2
                };
            }
        }
        catch { /* left out of the profile, checked as Unknown later */ }

        try
        {
            var primary = PrimaryDisplay();
            // A rate of zero or less is not stored, which matches EvalDisplay treating RefreshHz
            // <= 0 as not captured.
            if (primary is not null && primary.CurrentMode.RefreshHz > 0)
            {
                profile.Display = new DisplaySnapshot
                {
                    DeviceName = primary.DeviceName,
                    Width = primary.CurrentMode.Width,
                    Height = primary.CurrentMode.Height,
                    RefreshHz = primary.CurrentMode.RefreshHz
                };
            }
        }
        catch { }

        try
        {
            // SafeDefault turns an exception into null for that role alone, so the other three ids
            // can still be captured.
            var audio = new AudioSnapshot
            {
                RenderConsoleId = SafeDefault(AudioFlow.Render, AudioRole.Console),
                RenderCommunicationsId = SafeDefault(AudioFlow.Render, AudioRole.Communications),
                CaptureConsoleId = SafeDefault(AudioFlow.Capture, AudioRole.Console),
                CaptureCommunicationsId = SafeDefault(AudioFlow.Capture, AudioRole.Communications)
            };
            // The audio section is saved only if at least one of the four ids was read. If all are
            // null, Audio stays null and is later reported as Unknown.
            if (audio.RenderConsoleId is not null || audio.RenderCommunicationsId is not null
                || audio.CaptureConsoleId is not null || audio.CaptureCommunicationsId is not null)
            {
                profile.Audio = audio;
            }
        }
        catch { }

        try
        {
            var plan = _power.GetActiveScheme();
            // A blank or whitespace plan string is not stored, so EvalPower reports it as not
            // captured.
            if (!string.IsNullOrWhiteSpace(plan)) { profile.PowerPlanGuid = plan; }
        }
        catch { }

        try
        {
            // The write happens once, after every section. If it fails, the result still holds
            // what was read, with success false and the exception message.
            _store.WriteTextAtomic(FileName, JsonSerializer.Serialize(profile, JsonOptions));
            return new MasterCaptureResult(profile, true, null);
        }
        catch (Exception ex)
        {
            return new MasterCaptureResult(profile, false, ex.Message);
        }
    }

    /// <summary>
    /// All load problems become null here, and the explanatory text is dropped.
    /// </summary>
    public MasterProfile? Load() => TryLoad(out var profile, out _) ? profile : null;

    /// <summary>
    /// Returns false with a readable problem for a read exception, an empty file, or JSON that
    /// cannot become a profile. On success the problem is an empty string.
    /// </summary>
    private bool TryLoad(out MasterProfile? profile, out string problem)
    {
        profile = null;
        string raw;
        try { raw = _store.ReadText(FileName); }
        catch (Exception ex) { problem = "Master profile could not be read: " + ex.Message; return false; }
        if (string.IsNullOrWhiteSpace(raw)) { problem = "No master profile saved yet."; return false; }

        // A parse exception and a file containing only the JSON literal null both leave profile
        // null and get the same damaged-file message.
        try { profile = JsonSerializer.Deserialize<MasterProfile>(raw); }
        catch (Exception) { profile = null; }

        if (profile is null) { problem = "Master profile file is damaged. Capture it again."; return false; }
        problem = string.Empty;
        return true;
    }

    public IReadOnlyList<MasterItemCheck> Check()
    {
        // Runs the full evaluation and discards the fix closures, so checking never changes any
        // setting.
        return Evaluate().Select(e => e.Check).ToList();
    }

    private List<Eval> Evaluate()
    {
        var evaluations = new List<Eval>();
        // When the profile cannot be loaded, all four kinds report Unknown with the same load
        // problem and no fix, and Enforce turns each of them into Skipped.
        if (!TryLoad(out var profile, out var problem) || profile is null)
        {
            return (new[] { MasterItemKind.Mouse, MasterItemKind.Display, MasterItemKind.Audio, MasterItemKind.PowerPlan })
                .Select(k => new Eval(new MasterItemCheck(k, MasterItemStatus.Unknown, problem), null))
                .ToList();
        }

        // The fixed order Mouse, Display, Audio, PowerPlan is also the order in which Enforce
        // reports and applies fixes.
        evaluations.Add(Guarded(MasterItemKind.Mouse, () => EvalMouse(profile)));
        evaluations.Add(Guarded(MasterItemKind.Display, () => EvalDisplay(profile)));
        evaluations.Add(Guarded(MasterItemKind.Audio, () => EvalAudio(profile)));
        evaluations.Add(Guarded(MasterItemKind.PowerPlan, () => EvalPower(profile)));
        return evaluations;
    }

    /// <summary>
    /// Turns an exception from any reader into Unknown for that one kind, so the remaining kinds
    /// are still evaluated.
    /// </summary>
    private static Eval Guarded(MasterItemKind kind, Func<Eval> evaluate)
    {
        try { return evaluate(); }
        catch (Exception ex) { return Unknown(kind, "Could not check: " + ex.Message); }
    }

    private static Eval Unknown(MasterItemKind kind, string text) =>
        new(new MasterItemCheck(kind, MasterItemStatus.Unknown, text), null);

    private static Eval Locked(MasterItemKind kind, string text) =>
        new(new MasterItemCheck(kind, MasterItemStatus.Locked, text), null);

    private Eval EvalMouse(MasterProfile profile)
    {
        var saved = profile.Mouse;
        if (saved is null) { return Unknown(MasterItemKind.Mouse, "Mouse settings were not captured."); }

        var current = _mouse.Read();
        if (current is null) { return Unknown(MasterItemKind.Mouse, "Current mouse settings could not be read."); }

        var want = new MouseState(saved.Speed, saved.Threshold1, saved.Threshold2);
        if (current == want)
        {
            return Locked(MasterItemKind.Mouse, $"Mouse acceleration matches saved: {DescribeMouse(want)}");
        }

        // An exception thrown by Write inside the closure is not caught here. Enforce catches it
        // and reports Failed with the message.
        return new Eval(
            new MasterItemCheck(MasterItemKind.Mouse, MasterItemStatus.Drift,
                $"Saved: {DescribeMouse(want)}. Current: {DescribeMouse(current)}."),
            () => _mouse.Write(want)
                ? new MasterItemResult(MasterItemKind.Mouse, MasterEnforceOutcome.Fixed,
                    $"Mouse acceleration restored to {DescribeMouse(want)}.")
                : new MasterItemResult(MasterItemKind.Mouse, MasterEnforceOutcome.Failed,
                    "Windows refused the mouse settings change."));
    }

    /// <summary>
    /// A speed of 0 is described as acceleration off. For example, speed 1 with thresholds 6 and 10
    /// gives "acceleration on (speed 1, thresholds 6/10)".
    /// </summary>
    private static string DescribeMouse(MouseState s) =>
        $"{(s.Speed == 0 ? "acceleration off" : "acceleration on")} (speed {s.Speed}, thresholds {s.Threshold1}/{s.Threshold2})";

    private DisplayInfo? PrimaryDisplay()
    {
        var displays = _display.ListDisplays();
        // Prefers the display flagged primary and falls back to the first one listed. Capture and
        // EvalDisplay both use this, so they select the same device.
        return displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault();
    }

    private Eval EvalDisplay(MasterProfile profile)
    {
        var saved = profile.Display;
        if (saved is null || saved.RefreshHz <= 0)
        {
            return Unknown(MasterItemKind.Display, "Refresh rate was not captured.");
        }

        // Only the refresh rate is compared. The saved device name, width and height are not part
        // of the check.
        var primary = PrimaryDisplay();
        if (primary is null) { return Unknown(MasterItemKind.Display, "No primary display found."); }

        var currentHz = primary.CurrentMode.RefreshHz;
        if (currentHz == saved.RefreshHz)
        {
            return Locked(MasterItemKind.Display, $"Primary display runs at the saved {saved.RefreshHz} Hz.");
        }

        return new Eval(
            new MasterItemCheck(MasterItemKind.Display, MasterItemStatus.Drift,
                $"Saved: {saved.RefreshHz} Hz. Current: {currentHz} Hz."),
            () => FixDisplay(primary, saved.RefreshHz));
    }

    private MasterItemResult FixDisplay(DisplayInfo primary, int wantHz)
    {
        var cur = primary.CurrentMode;
        // Resolution is held at the current value and only the rate must match. For example, at
        // 2560 x 1440 @ 60 with 144 saved, only 2560 x 1440 modes at 144 Hz qualify.
        var candidates = primary.AvailableModes
            .Where(m => m.Width == cur.Width && m.Height == cur.Height && m.RefreshHz == wantHz)
            .ToList();

        if (candidates.Count == 0)
        {
            // Refusing quietly because the monitor cannot do the rate is a feature, not a
            // failure. Locked mode allows it and the message says exactly why nothing changed.
            return new MasterItemResult(MasterItemKind.Display, MasterEnforceOutcome.Skipped,
                $"{wantHz} Hz is not supported at {cur.Width} x {cur.Height}, left at {cur.RefreshHz} Hz.");
        }

        // Same colour depth and orientation as now, only the refresh rate (and its pixel clock) changing.
        var mode = candidates.FirstOrDefault(m => m.BitsPerPixel == cur.BitsPerPixel && m.Orientation == cur.Orientation)
                   ?? candidates[0];

        return _display.ApplyMode(primary.DeviceName, mode)
            ? new MasterItemResult(MasterItemKind.Display, MasterEnforceOutcome.Fixed,
                $"Refresh rate set to {wantHz} Hz.")
            : new MasterItemResult(MasterItemKind.Display, MasterEnforceOutcome.Failed,
                $"Windows rejected {wantHz} Hz.");
    }

    private Eval EvalAudio(MasterProfile profile)
    {
        var saved = profile.Audio;
        if (saved is null) { return Unknown(MasterItemKind.Audio, "Audio defaults were not captured."); }

        // Slots with no saved id are dropped. For example, if only the render console id was
        // captured, one slot is checked.
        var slots = new[]
        {
            new AudioSlot("Output (console)", AudioFlow.Render, AudioRole.Console, saved.RenderConsoleId),
            new AudioSlot("Output (communications)", AudioFlow.Render, AudioRole.Communications, saved.RenderCommunicationsId),
            new AudioSlot("Microphone (console)", AudioFlow.Capture, AudioRole.Console, saved.CaptureConsoleId),
            new AudioSlot("Microphone (communications)", AudioFlow.Capture, AudioRole.Communications, saved.CaptureCommunicationsId)
        }.Where(s => !string.IsNullOrEmpty(s.SavedId)).ToList();

        if (slots.Count == 0) { return Unknown(MasterItemKind.Audio, "No audio defaults were saved."); }

        // Active endpoints are listed once per flow. The loop and the drift summary both look up
        // names in this one dictionary.
        var active = new Dictionary<AudioFlow, IReadOnlyList<AudioEndpoint>>
        {
            [AudioFlow.Render] = _audio.ListActive(AudioFlow.Render),
            [AudioFlow.Capture] = _audio.ListActive(AudioFlow.Capture)
        };

        var drifted = new List<(AudioSlot Slot, string CurrentName)>();
        var missing = new List<string>();
        var checked0 = 0;

        foreach (var slot in slots)
        {
            var endpoints = active[slot.Flow];
            // Endpoint ids are compared ignoring case throughout this method.
            var exists = endpoints.FirstOrDefault(e => string.Equals(e.Id, slot.SavedId, StringComparison.OrdinalIgnoreCase));
            if (exists is null)
            {
                // The saved device is simply not plugged in. Restoring would do nothing, so it
                // is skipped rather than flagged as drift.
                missing.Add(slot.Label);
                continue;
            }

            // Counts only slots whose saved device is present, so that a case where every device
            // is absent can be told apart from a real match.
            checked0++;
            // A null or unlisted current default does not equal the saved id, so it counts as
            // drift and is named "another device".
            var current = _audio.GetDefaultId(slot.Flow, slot.Role);
            if (!string.Equals(current, slot.SavedId, StringComparison.OrdinalIgnoreCase))
            {
                var name = endpoints.FirstOrDefault(e => string.Equals(e.Id, current, StringComparison.OrdinalIgnoreCase))?.Name
                           ?? "another device";
                drifted.Add((slot, name));
            }
        }

        var missingNote = missing.Count > 0 ? " Saved device not connected for: " + string.Join(", ", missing) + " (skipped)." : string.Empty;

        if (drifted.Count == 0)
        {
            // Unknown only when every saved device was absent. Otherwise Locked, with any skipped
            // slots named in the note.
            return checked0 == 0
                ? Unknown(MasterItemKind.Audio, "Saved audio devices are not connected." + missingNote)
                : Locked(MasterItemKind.Audio, "Default audio devices match saved." + missingNote);
        }

        // First cannot fail here, because each drifted slot's saved id was found in this same list
        // during the loop.
        var summary = string.Join("; ", drifted.Select(d =>
            $"{d.Slot.Label}: saved {active[d.Slot.Flow].First(e => string.Equals(e.Id, d.Slot.SavedId, StringComparison.OrdinalIgnoreCase)).Name}, now {d.CurrentName}"));

        return new Eval(
            new MasterItemCheck(MasterItemKind.Audio, MasterItemStatus.Drift, summary + "." + missingNote),
            () =>
            {
                // Sets each drifted slot back by saved id and role only. Any partial success is
                // Failed with counts, for example "Restored 1 of 2 audio default(s)."
                int fixedCount = 0;
                foreach (var d in drifted)
                {
                    if (_audio.SetDefault(d.Slot.SavedId!, d.Slot.Role)) { fixedCount++; }
                }
                return fixedCount == drifted.Count
                    ? new MasterItemResult(MasterItemKind.Audio, MasterEnforceOutcome.Fixed, $"Restored {fixedCount} audio default(s).")
                    : new MasterItemResult(MasterItemKind.Audio, MasterEnforceOutcome.Failed, $"Restored {fixedCount} of {drifted.Count} audio default(s).");
            });
    }

    /// <summary>
    /// Binds a display label, flow and role to the id saved for that slot, which may be null before
    /// filtering.
    /// </summary>
    private sealed record AudioSlot(string Label, AudioFlow Flow, AudioRole Role, string? SavedId);

    private string? SafeDefault(AudioFlow flow, AudioRole role)
    {
        try { return _audio.GetDefaultId(flow, role); }
        catch { return null; }
    }

    private Eval EvalPower(MasterProfile profile)
    {
        var saved = profile.PowerPlanGuid;
        if (string.IsNullOrWhiteSpace(saved))
        {
            return Unknown(MasterItemKind.PowerPlan, "Power plan was not captured.");
        }

        // A null current plan fails the comparison and is reported as drift, with an empty current
        // name in the message.
        var current = _power.GetActiveScheme();

        if (string.Equals(current, saved, StringComparison.OrdinalIgnoreCase))
        {
            return Locked(MasterItemKind.PowerPlan, "Active power plan matches saved (" + saved + ").");
        }

        return new Eval(
            new MasterItemCheck(MasterItemKind.PowerPlan, MasterItemStatus.Drift,
                $"Saved plan: {saved}. Current plan: {current}."),
            () =>
            {
                try
                {
                    // SetActive reports failure only by throwing, so a normal return is counted as
                    // Fixed.
                    _power.SetActive(saved);
                    return new MasterItemResult(MasterItemKind.PowerPlan, MasterEnforceOutcome.Fixed, "Power plan restored.");
                }
                catch (Exception ex)
                {
                    return new MasterItemResult(MasterItemKind.PowerPlan, MasterEnforceOutcome.Failed,
                        "Power plan could not be restored: " + ex.Message);
                }
            });
    }

    /// <summary>
    /// Put drifted items back and report the rest. Locked mode calls this on a timer, Protect
    /// calls it once. Items that already match are left alone entirely.
    /// </summary>
    public IReadOnlyList<MasterItemResult> Enforce()
    {
        // A null filter includes all four kinds.
        return Enforce(only: null);
    }

    /// <summary>
    /// Put drifted items back and report the rest. <paramref name="only"/> limits it to a single
    /// item so the operator can fix one without a full apply.
    /// </summary>
    public IReadOnlyList<MasterItemResult> Enforce(MasterItemKind? only)
    {
        var results = new List<MasterItemResult>();
        // The whole evaluation runs even when a filter is given, so every item is still read
        // before the others are skipped.
        foreach (var eval in Evaluate())
        {
            var kind = eval.Check.Kind;
            if (only.HasValue && kind != only.Value) { continue; }

            // Locked becomes AlreadyLocked and Unknown becomes Skipped, both keeping the check
            // text. Every other status runs its fix, and a null fix is reported as Skipped.
            switch (eval.Check.Status)
            {
                case MasterItemStatus.Locked:
                    results.Add(new MasterItemResult(kind, MasterEnforceOutcome.AlreadyLocked, eval.Check.Description));
                    break;

                case MasterItemStatus.Unknown:
                    results.Add(new MasterItemResult(kind, MasterEnforceOutcome.Skipped, eval.Check.Description));
                    break;

                default:
                    try { results.Add(eval.Fix?.Invoke() ?? new MasterItemResult(kind, MasterEnforceOutcome.Skipped, "No fix available.")); }
                    catch (Exception ex) { results.Add(new MasterItemResult(kind, MasterEnforceOutcome.Failed, ex.Message)); }
                    break;
            }
        }
        return results;
    }
}
