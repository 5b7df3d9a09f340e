/*
 * Turns a GameMode configuration into two strings: a short hash naming the exact tweak set, and a
 * readable list of what is on. Compute writes every relevant setting into one canonical text,
 * sorting each list case-insensitively so entry order never changes the result, then keeps the
 * first 8 hex digits of its SHA-256. GetSummary only counts selections and flags. Both return a
 * fixed label for a null config.
 */
using System.Security.Cryptography;
using System.Text;
using BeldaLin.Core.GameMode;

namespace BeldaLin.Core.Performance;

/// <summary>
/// Compute stable settings fingerprint and summary for a given GameMode configuration.
/// </summary>
public static class SettingsFingerprint
{
    /// <summary>
    /// Compute a stable fingerprint hash from GameModeConfig.
    /// </summary>
    public static string Compute(GameModeConfig? config)
    {
        // A null config skips hashing and gets a fixed label.
        if (config == null) return "cfg-none";

        var sb = new StringBuilder();

        // Main Toggles
        sb.Append($"cage={config.CageEnabled}:{config.CageMask};");
        sb.Append($"power={config.SwitchPowerPlan}:{config.PowerPlanGuid};");
        // Usb tweak
        sb.Append($"usb={config.TweakUsbSuspend};pcie={config.TweakPcieLinkState};");

        // Display profiles
        if (config.DisplayProfile != null)
        {
            sb.Append($"disp={config.DisplayProfile.Enabled}:");
            // Sorting by device name keeps the hash independent of display order; a null Mode
            // leaves width, height and rate empty, giving text like name@x@Hz@hdr=False;.
            foreach (var display in config.DisplayProfile.Displays.OrderBy(x => x.DeviceName, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append($"{display.DeviceName}@{display.Mode?.Width}x{display.Mode?.Height}@{display.Mode?.RefreshHz}Hz@hdr={display.Hdr};");
            }
        }

        // Selections
        if (config.Selections != null)
        {
            var caps = config.Selections.CageApps.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase).Select(x => $"{x.Path}|{x.Priority}|{x.EcoQoS}");
            sb.Append("cageApps=" + string.Join(",", caps) + ";");

            var closes = config.Selections.CloseApps.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase).Select(x => $"{x.Path}|{x.ReopenAfter}");
            sb.Append("closeApps=" + string.Join(",", closes) + ";");

            // Freeze apps add only their paths and services only their names, so no other field of
            // those entries affects the fingerprint.
            var freezes = config.Selections.FreezeApps.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase).Select(x => x.Path);
            sb.Append("freezeApps=" + string.Join(",", freezes) + ";");

            var services = config.Selections.Services.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x => x.Name);
            sb.Append("svc=" + string.Join(",", services) + ";");
        }

        // Hash - 8 hex chars
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Keeps the first 4 bytes of the digest as 8 lowercase hex digits, giving values shaped
        // like cfg-1a2b3c4d.
        return "cfg-" + Convert.ToHexString(hashBytes).Substring(0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// Compute a human-friendly summary string of enabled tweaks.
    /// </summary>
    public static string GetSummary(GameModeConfig? config)
    {
        if (config == null) return "Default";

        var parts = new List<string>();

        if (config.CageEnabled)
        {
            var coresText = !string.IsNullOrWhiteSpace(config.CageCoresText) ? config.CageCoresText : "caged";
            parts.Add($"Cage ({coresText})");
        }

        // Null Selections or lists count as zero and add no part; one caged app reads "1 caged
        // app", three read "3 caged apps".
        var caged = config.Selections?.CageApps?.Count ?? 0;
        if (caged > 0) parts.Add($"{caged} caged app{(caged > 1 ? "s" : "")}");

        var closed = config.Selections?.CloseApps?.Count ?? 0;
        if (closed > 0) parts.Add($"{closed} closed");

        var frozen = config.Selections?.FreezeApps?.Count ?? 0;
        if (frozen > 0) parts.Add($"{frozen} frozen");

        var svcs = config.Selections?.Services?.Count ?? 0;
        if (svcs > 0) parts.Add($"{svcs} svc stopped");

        if (config.SwitchPowerPlan) parts.Add("Power Plan");

        if (parts.Count == 0) return "No tweaks applied";
        return string.Join(", ", parts);
    }
}
