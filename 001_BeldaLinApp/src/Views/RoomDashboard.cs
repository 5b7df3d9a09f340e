using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BeldaLin.App.Views;

/// <summary>The monitor's Dashboard tile strip — pure strings in, pure strings out, so every line is
/// provable headless. No scan → the scan-needed wording. Staleness reads fixed bins against an
/// injected clock — never the wall clock.</summary>
public static class RoomDashboard
{
    public const string NoScanText = "No scan yet";
    public const string NoSpecsText = "Run a scan to see your PC";

    /// <summary>"Scanned just now" / "5 min ago" / "3 h ago" / "2 d ago" — fixed bins, injected clock.
    /// A future timestamp (hand-edited state) counts as fresh.</summary>
    public static string RelativeScanTime(DateTime? scannedAt, DateTime now)
    {
        // Null means never scanned; that comes before any age arithmetic.
        if (scannedAt is not { } at) return NoScanText;
        // A future timestamp gives a negative age, which falls into the first bin.
        var age = now - at;
        if (age < TimeSpan.FromMinutes(1)) return "Scanned just now";
        // Casts truncate, so 119 seconds reads "1 min ago" and 47 hours reads "1 d ago".
        if (age < TimeSpan.FromHours(1)) return $"Scanned {(int)age.TotalMinutes} min ago";
        if (age < TimeSpan.FromDays(1)) return $"Scanned {(int)age.TotalHours} h ago";
        return $"Scanned {(int)age.TotalDays} d ago";
    }

    /// <summary>The readiness wording: "Ready" after a scan, "Scan needed" before one.</summary>
    public static string ReadyText(bool hasScan) => hasScan ? "Ready" : "Scan needed";

    /// <summary>"N ticked" — the only unit the room says; 0 is its own plain sentence, not "0 ticked".</summary>
    public static string TickedText(int ticked) => ticked <= 0 ? "Nothing ticked" : $"{ticked} ticked";

    /// <summary>The status card line, one verdict per state: Game Mode first (it owns the sign),
    /// then no-scan (it owns the empty tile), then the ticked counts.</summary>
    public static string MonitorStatusLine(bool gameModeOn, bool hasScan, int ticked)
    {
        // The order matters: Game Mode hides the no-scan and ticked wording while it is on.
        if (gameModeOn) return "Game Mode is on. Click the sign to restore";
        if (!hasScan) return "Scan needed. Open the monitor to scan";
        return ticked <= 0 ? "Ready. Nothing ticked yet" : "Ready. " + TickedText(ticked);
    }

    /// <summary>Suggestion line content: the top `count` of already-gated names, trimmed. Empty/blank
    /// names drop out; nothing left → the caller shows the empty-state instead.</summary>
    public static IReadOnlyList<string> TopSuggestions(IEnumerable<string> names, int count) =>
        names.Where(n => !string.IsNullOrWhiteSpace(n))
             .Select(n => n.Trim())
             .Take(Math.Max(0, count))
             .ToList();

    /// <summary>
    /// Reads "(8 Cores, 16 Threads)" from the CPU summary; only the first match is used.
    /// </summary>
    private static readonly Regex CoresRe = new(
        @"\((\d+)\s*Cores?,\s*(\d+)\s*Threads?\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored at the start, so "16 GB" matches but "RAM: 16 GB" does not. A decimal comma is
    /// accepted, so "15,9" becomes 15.9.
    /// </summary>
    private static readonly Regex GbRe = new(
        @"^\s*(\d+(?:[.,]\d+)?)\s*GB", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly string[] GpuPrefixes =
        { "NVIDIA GeForce ", "NVIDIA ", "AMD Radeon ", "AMD ", "Intel(R) ", "Intel " };

    /// <summary>One compact hardware line from the scan's own strings: cores/threads out of the CPU
    /// summary parentheses, GB to one decimal out of the memory line, and the short GPU name. Each part
    /// drops quietly when its string lacks the pattern; with nothing parseable → the calm empty line.</summary>
    public static string SpecLine(string? cpuSummary, string? memory, string? graphicsCard)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(cpuSummary))
        {
            if (CoresRe.Match(cpuSummary!) is { Success: true } cm)
            {
                // The string compare keeps the digits exactly as written and handles only the
                // singular.
                parts.Add(cm.Groups[1].Value == "1" ? "1 core" : cm.Groups[1].Value + " cores");
                parts.Add(cm.Groups[2].Value == "1" ? "1 thread" : cm.Groups[2].Value + " threads");
            }
        }
        if (!string.IsNullOrWhiteSpace(memory))
        {
            // Zero or unparsable memory drops the part rather than showing "0 GB".
            if (GbRe.Match(memory!) is { Success: true } gm
                && double.TryParse(gm.Groups[1].Value.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var gb) && gb > 0)
                parts.Add(gb.ToString("0.#", CultureInfo.InvariantCulture) + " GB");
        }
        // Parts join as cores · threads · GB · GPU, and each one drops independently.
        if (ShortGpuName(graphicsCard) is { } gpu) parts.Add(gpu);
        return parts.Count == 0 ? NoSpecsText : string.Join(" · ", parts);
    }

    /// <summary>"NVIDIA GeForce RTX 4080 SUPER" → "RTX 4080 SUPER": the adapter's maker prefix comes
    /// off only when a model remains (a bare "NVIDIA" stays whole); internal space runs collapse.</summary>
    public static string? ShortGpuName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var s = Regex.Replace(name!.Trim(), @"\s+", " ");
        // Longer prefixes come first, so "NVIDIA GeForce " wins over "NVIDIA "; only one prefix is
        // ever removed.
        foreach (var prefix in GpuPrefixes)
        {
            // The length check keeps a name that is only the prefix whole instead of returning an
            // empty string.
            if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && s.Length > prefix.Length)
            {
                s = s[prefix.Length..];
                break;
            }
        }
        return s;
    }
}
