/*
 * Turns hardware device records into driver rows that pair a display category and vendor with a
 * vendor download page, and builds a site link carrying a deduplicated device list. BuildRows
 * drives the path: ResolveVendor names each device's vendor, ResolveDriverKey turns that vendor
 * (or else the device name) into a key, and GetDriverUrl maps the key to a page. Keyword checks
 * run in a fixed order, so the first match wins when a string mentions several vendors.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BeldaLin.Core.Companion.Drivers;

public static class DriverLinks
{
    /// <summary>
    /// Cap on distinct encoded devices that BuildSiteDriversUrl puts into the link; further unique
    /// entries are dropped.
    /// </summary>
    public const int MaxDevices = 40;

    /// <summary>
    /// Keys compare case-insensitively, so "NVIDIA" and "nvidia" find the same page.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DriverUrls =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["nvidia"] = "https://www.nvidia.com/en-us/drivers/",
            ["amd"] = "https://www.amd.com/en/support/download/drivers.html",
            ["intel"] = "https://www.intel.com/content/www/us/en/support/detect.html",
            ["realtek"] = "https://www.realtek.com/Download/Index",
            ["asus"] = "https://www.asus.com/support/download-center/",
            ["msi"] = "https://www.msi.com/support/download",
            ["gigabyte"] = "https://www.gigabyte.com/Support",
            ["asrock"] = "https://www.asrock.com/support/index.asp"
        };

    public static string? ResolveDriverKey(string? vendorOrKey)
    {
        if (string.IsNullOrEmpty(vendorOrKey))
            return null;
        // Matching is by substring on the trimmed lowercase text, so "Radeon RX 6600" yields
        // "amd".
        string l = vendorOrKey.Trim().ToLowerInvariant();
        if (l.Contains("nvidia") || l.Contains("geforce")) return "nvidia";
        if (l.Contains("amd") || l.Contains("radeon") || l.Contains("ryzen")) return "amd";
        // "arc" counts only as a whole word via ArcWord, so text merely containing those letters,
        // such as "search", does not map to Intel.
        if (l.Contains("intel") || ArcWord.IsMatch(l) || l.Contains("killer")) return "intel";
        if (l.Contains("realtek")) return "realtek";
        if (l.Contains("asus")) return "asus";
        if (l.Contains("msi") || l.Contains("micro-star")) return "msi";
        if (l.Contains("gigabyte") || l.Contains("aorus")) return "gigabyte";
        if (l.Contains("asrock")) return "asrock";
        return null;
    }

    public static string? GetDriverUrl(string? vendorOrKey)
    {
        if (string.IsNullOrEmpty(vendorOrKey))
            return null;
        string l = vendorOrKey.Trim().ToLowerInvariant();
        // An exact key such as "amd" returns at once; free text falls through to ResolveDriverKey,
        // and an unrecognised vendor gives null.
        if (DriverUrls.TryGetValue(l, out string? u))
            return u;
        string? k = ResolveDriverKey(l);
        return k != null && DriverUrls.TryGetValue(k, out u) ? u : null;
    }

    public static string MapKind(string? rawKind)
    {
        // Null becomes an empty string, which lands in the default category.
        switch ((rawKind ?? "").ToLowerInvariant())
        {
            case "gpu": return "Graphics";
            case "cpu":
            case "chipset": return "Processor / Chipset";
            case "board": return "Motherboard / BIOS";
            case "network": return "Network";
            case "audio": return "Audio";
            default: return "Other gaming hardware";
        }
    }

    /// <summary>
    /// Brand must equal "nvidia" exactly, while the other vendors match by substring in brand or
    /// name. An unmatched brand falls back to HardwareMapper.DisplayName, and an empty brand with
    /// no name match gives an empty string.
    /// </summary>
    public static string ResolveVendor(HardwareDevice d)
    {
        var b = (d.Brand ?? "").ToLowerInvariant();
        var n = (d.Name ?? "").ToLowerInvariant();
        if (b == "nvidia" || n.Contains("nvidia") || n.Contains("geforce")) return "NVIDIA";
        if (b.Contains("amd") || b.Contains("radeon") || b.Contains("ryzen") ||
            n.Contains("amd") || n.Contains("radeon") || n.Contains("ryzen")) return "AMD";
        if (b.Contains("intel") || n.Contains("intel") || n.Contains("killer")) return "Intel";
        if (b.Contains("realtek") || n.Contains("realtek")) return "Realtek";
        if (b.Contains("asus") || n.Contains("asus")) return "ASUS";
        if (b.Contains("msi") || n.Contains("msi") || n.Contains("micro-star")) return "MSI";
        if (b.Contains("gigabyte") || n.Contains("gigabyte") || n.Contains("aorus")) return "Gigabyte";
        if (b.Contains("asrock") || n.Contains("asrock")) return "ASRock";
        if (!string.IsNullOrEmpty(d.Brand)) return HardwareMapper.DisplayName(d.Brand);
        return "";
    }

    public static List<DriverRow> BuildRows(IEnumerable<HardwareDevice>? devices)
    {
        var rows = new List<DriverRow>();
        if (devices == null) return rows;
        foreach (var d in devices)
        {
            if (d == null) continue;
            // Operating system entries (kind "os", any case) get no driver row.
            if (string.Equals(d.Kind, "os", StringComparison.OrdinalIgnoreCase)) continue;
            var vendor = ResolveVendor(d);
            // The name is tried when the vendor yields no key, as with a vendor from DisplayName
            // for an unknown brand.
            var key = ResolveDriverKey(vendor) ?? ResolveDriverKey(d.Name);
            rows.Add(new DriverRow(MapKind(d.Kind), d.Name, vendor, d.Version, d.Date, GetDriverUrl(key)));
        }
        return rows;
    }

    /// <summary>
    /// True only when the text parses exactly as yyyy-MM-dd and falls strictly before twelve months
    /// ago; a date exactly twelve months back, null, or any other format gives false.
    /// </summary>
    public static bool IsOlderThanYear(string? isoDate, DateTime utcNow)
    {
        return DateTime.TryParseExact(isoDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime d) && d < utcNow.AddMonths(-12);
    }

    public static string? BuildSiteDriversUrl(string? siteUrl, IEnumerable<string>? encodedDevices)
    {
        string baseUrl = SiteApi.NormalizeBaseUrl(siteUrl);
        var encoded = new List<string>();
        if (encodedDevices != null)
        {
            foreach (var part in encodedDevices)
            {
                // Each part is decoded and re-encoded, so undecodable parts are dropped and
                // duplicates compare in re-encoded form.
                var d = HardwareDevice.Decode(part);
                if (d == null) continue;
                var enc = d.Encode();
                if (!encoded.Contains(enc) && encoded.Count < MaxDevices) encoded.Add(enc);
            }
        }
        return baseUrl + "/#wn-dev=" + string.Join(",", encoded);
    }

    /// <summary>
    /// If matching exceeds 250 ms, the regex throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex ArcWord = new Regex(@"\barc\b",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
}
