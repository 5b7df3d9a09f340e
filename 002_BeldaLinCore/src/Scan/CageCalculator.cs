/*
 * Chooses a small set of logical processors to confine work to and returns it as a 64-bit mask,
 * the list of processors and a note. Compute tries these in order: the last four efficiency cores
 * on Intel, a refusal below eight physical cores, the last two cores of the last L3 group, then
 * the last two cores overall. TryParseCores builds a mask from user text instead, and ToAffinity
 * converts a mask for APIs that take a signed value.
 */
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Scan;

public record CageResult(bool Enabled, ulong Mask, IReadOnlyList<int> LogicalProcessors, string Note)
{
    public string MaskHex => $"0x{Mask:X}";
}

public static class CageCalculator
{
    public static CageResult Compute(CpuTopology t)
    {
        // A ulong has one bit per logical processor, so indices from 64 up cannot be represented.
        if (t.LogicalProcessors > 64)
            return new CageResult(false, 0, Array.Empty<int>(),
                "More than 64 logical processors; processor groups are not supported for caging.");

        bool hybridIntel = string.Equals(t.Vendor, "Intel", StringComparison.OrdinalIgnoreCase);
        var eCores = t.Cores.Where(c => c.IsEfficiencyCore).OrderBy(c => c.CoreIndex).ToList();

        // This branch runs before the physical-core check, so an Intel machine with any efficiency
        // core is caged even with fewer than 8 cores.
        if (hybridIntel && eCores.Count > 0)
        {
            // With E-cores at indices 8–15 this keeps 12–15; with only two E-cores it keeps both.
            var last4 = eCores.TakeLast(4).ToList();
            var lps = last4.SelectMany(c => c.LogicalProcessors).Distinct().OrderBy(x => x).ToList();
            ulong mask = 0;
            // Indices outside 0–63 are left out of the mask but stay in the returned list.
            foreach (var lp in lps) if (lp >= 0 && lp < 64) mask |= (1UL << lp);
            return new CageResult(true, mask, lps, $"Isolated to last {last4.Count} efficiency core(s).");
        }

        if (t.PhysicalCores < 8)
            return new CageResult(false, 0, Array.Empty<int>(),
                "fewer than 8 physical cores; caging would take too much from the game");

        if (t.L3Groups.Count >= 2)
        {
            var lastL3 = t.L3Groups[^1];
            // A core belongs to the last L3 group if its group index matches or any of its LPs is
            // in that group's list.
            var cores = t.Cores.Where(c => c.L3GroupIndex == lastL3.Index
                                            || c.LogicalProcessors.Any(lp => lastL3.LogicalProcessors.Contains(lp)))
                               .OrderBy(c => c.CoreIndex).ToList();
            var take = cores.TakeLast(2).ToList();
            var lps = take.SelectMany(c => c.LogicalProcessors).Distinct().OrderBy(x => x).ToList();
            ulong mask = 0;
            foreach (var lp in lps) if (lp >= 0 && lp < 64) mask |= (1UL << lp);
            return new CageResult(true, mask, lps, "Last 2 physical cores of the last L3 cache group.");
        }

        // Reached with fewer than two L3 groups; sorting by index makes this the two
        // highest-numbered cores.
        var fallback = t.Cores.OrderBy(c => c.CoreIndex).TakeLast(2).ToList();
        var lpsFb = fallback.SelectMany(c => c.LogicalProcessors).Distinct().OrderBy(x => x).ToList();
        {
            ulong mask = 0;
            foreach (var lp in lpsFb) if (lp >= 0 && lp < 64) mask |= (1UL << lp);
            return new CageResult(true, mask, lpsFb, "Last 2 physical cores.");
        }
    }

    /// <summary>
    /// unchecked keeps the bits as they are, so a mask with bit 63 set becomes a negative long
    /// instead of throwing.
    /// </summary>
    public static long ToAffinity(ulong mask) => unchecked((long)mask);

    /// <summary>Parses a comma/range list ("10,11,12" or "8-15") into a mask. Returns false for an empty
    /// or non-numeric list, or when any LP index falls outside the machine's [0, logicalCount) range.</summary>
    public static bool TryParseCores(string? text, int logicalCount, out ulong mask)
    {
        // mask stays 0 on every false return.
        mask = 0;
        if (string.IsNullOrWhiteSpace(text) || logicalCount <= 0 || logicalCount > 64) return false;
        var tokens = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) return false;
        ulong value = 0;
        foreach (var token in tokens)
        {
            var t = token.Trim();
            if (string.IsNullOrEmpty(t)) return false;
            if (t.Contains('-'))
            {
                // Range "8-15".
                var dash = t.IndexOf('-');
                // Rejects a leading dash ("-3"), a trailing dash ("3-") or a second dash
                // ("1-2-3"), so negative numbers never parse.
                if (dash <= 0 || dash == t.Length - 1 || t.IndexOf('-', dash + 1) != -1) return false;
                var startText = t[..dash].Trim();
                var endText = t[(dash + 1)..].Trim();
                if (!int.TryParse(startText, out var start) || !int.TryParse(endText, out var end)) return false;
                if (start < 0 || end < 0 || start > end || end >= logicalCount) return false;
                // Example: "8-11,14" with logicalCount 16 sets bits 8 to 11 and 14, giving 0x4F00.
                for (var lp = start; lp <= end; lp++) value |= 1UL << lp;
            }
            else
            {
                if (!int.TryParse(t, out var lp)) return false;
                if (lp < 0 || lp >= logicalCount) return false;
                value |= 1UL << lp;
            }
        }
        if (value == 0) return false;
        mask = value;
        return true;
    }
}
