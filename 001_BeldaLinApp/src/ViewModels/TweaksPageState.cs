/*
 * Builds a fixed snapshot of the tweaks page from tweak and overlay items. Build splits tweaks
 * into found and not found and overlays into active and inactive. Found and active lists are
 * sorted by their chip values. The constructor then works out all headline and title strings once.
 * Items are held by reference, so a later TweakItemVm.Update changes what an item shows but not
 * which list it is in; a new Build is needed for that.
 */
using System.Collections.Generic;
using System.Linq;

namespace BeldaLin.App.ViewModels;

public sealed class TweaksPageState
{
    public IReadOnlyList<TweakItemVm> Found { get; }

    public IReadOnlyList<TweakItemVm> NotFound { get; }

    public IReadOnlyList<OverlayItemVm> ActiveOverlays { get; }

    public IReadOnlyList<OverlayItemVm> InactiveOverlays { get; }

    public string Headline { get; }

    public string Detail { get; }

    public string NotFoundTitle { get; }

    public string OverlayHeadline { get; }

    public string InactiveOverlayTitle { get; }

    public bool HasFound => Found.Count > 0;

    public bool HasNotFound => NotFound.Count > 0;

    public bool HasActiveOverlays => ActiveOverlays.Count > 0;

    public bool HasInactiveOverlays => InactiveOverlays.Count > 0;

    private TweaksPageState(
        IReadOnlyList<TweakItemVm> found,
        IReadOnlyList<TweakItemVm> notFound,
        IReadOnlyList<OverlayItemVm> active,
        IReadOnlyList<OverlayItemVm> inactive)
    {
        Found = found;
        NotFound = notFound;
        ActiveOverlays = active;
        InactiveOverlays = inactive;

        // Found holds only detected tweaks, so each of its chips is Harmful or Useless.
        Headline = TweakHeadline(found.Count);
        Detail = TweakDetail(
            found.Count(t => t.Chip == TweakChip.Harmful),
            found.Count(t => t.Chip == TweakChip.Useless),
            notFound.Count);
        NotFoundTitle = $"Not on your PC ({notFound.Count})";

        OverlayHeadline = OverlayHeadlineText(
            active.Count(o => o.Chip == OverlayChip.RunningNow),
            active.Count(o => o.Chip == OverlayChip.CantTell));
        InactiveOverlayTitle = $"Not running ({inactive.Count})";
    }

    public static string TweakHeadline(int found) => found switch
    {
        0 => "No placebo tweaks found: you're clean",
        1 => "1 placebo tweak found on your PC",
        _ => $"{found} placebo tweaks found on your PC",
    };

    /// <summary>
    /// With harmful 2, useless 0 and notFound 1, the result is "2 harmful. 1 other is not on your
    /// PC.". The sentence about items not on the PC is always added, even when notFound is 0.
    /// </summary>
    public static string TweakDetail(int harmful, int useless, int notFound)
    {
        var parts = new List<string>();
        if (harmful > 0)
        {
            parts.Add($"{harmful} harmful");
        }

        if (useless > 0)
        {
            parts.Add($"{useless} useless");
        }

        var prefix = parts.Count == 0 ? string.Empty : string.Join(", ", parts) + ". ";
        var tail = notFound == 1
            ? "1 other is not on your PC."
            : $"{notFound} others are not on your PC.";
        return prefix + tail;
    }

    /// <summary>
    /// With running 2 and cantTell 1, the result is "2 overlays running now (1 we can't tell)".
    /// </summary>
    public static string OverlayHeadlineText(int running, int cantTell)
    {
        var headline = running switch
        {
            0 => "No overlays running now",
            1 => "1 overlay running now",
            _ => $"{running} overlays running now",
        };

        return cantTell > 0 ? $"{headline} ({cantTell} we can't tell)" : headline;
    }

    public static TweaksPageState Build(
        IEnumerable<TweakItemVm> tweaks,
        IEnumerable<OverlayItemVm> overlays)
    {
        var allTweaks = tweaks.ToList();
        // OrderBy is stable, so tweaks with the same chip keep their input order.
        var found = allTweaks.Where(t => t.IsOnPc).OrderBy(t => t.Chip).ToList();
        var notFound = allTweaks.Where(t => !t.IsOnPc).ToList();

        var allOverlays = overlays.ToList();
        // Active means every overlay whose chip is not NotRunning.
        var active = allOverlays
            .Where(o => o.Chip != OverlayChip.NotRunning)
            .OrderBy(o => o.Chip)
            .ToList();
        var inactive = allOverlays.Where(o => o.Chip == OverlayChip.NotRunning).ToList();

        return new TweaksPageState(found, notFound, active, inactive);
    }

    /// <summary>
    /// One shared instance built from empty inputs, with zero counts in every headline.
    /// </summary>
    public static TweaksPageState Empty { get; } = Build([], []);
}
