using System.Text.RegularExpressions;

namespace BeldaLin.Core.Companion.Drivers;

/// <summary>
/// Pure mapping layer: turns raw hardware facts (what Windows says the PC is) into
/// human-facing brand slugs that the pack system already understands. No WMI calls,
/// no I/O — feed it whatever the platform layer collected and it is fully unit-testable.
/// </summary>
public static class HardwareMapper
{
    // Brand ids, kept in priority order so "brands" is deterministic.
    public static readonly string[] BrandIds = {
        "nvidia","amd-radeon","intel-arc","intel-cpu","amd-ryzen","amd-chipset","asus","msi","gigabyte","asrock",
        "realtek","intel-network","logitech","razer","corsair","steelseries","hyperx","xbox-controller","dualsense",
        "8bitdo","turtle-beach","cooler-master","thrustmaster","fanatec","moza","elgato","wooting","keychron",
        "endgame-gear","lg-monitor","samsung-monitor","dell-monitor","windows",
    };

    private static readonly Dictionary<string, string> BrandNames = new()
    {
        ["nvidia"] = "NVIDIA graphics", ["amd-radeon"] = "AMD Radeon graphics", ["intel-arc"] = "Intel Arc graphics",
        ["intel-cpu"] = "Intel processor", ["amd-ryzen"] = "AMD Ryzen processor", ["amd-chipset"] = "AMD chipset",
        ["asus"] = "ASUS / ROG", ["msi"] = "MSI", ["gigabyte"] = "Gigabyte / AORUS", ["asrock"] = "ASRock",
        ["realtek"] = "Realtek network", ["intel-network"] = "Intel / Killer network", ["logitech"] = "Logitech G",
        ["razer"] = "Razer", ["corsair"] = "Corsair", ["steelseries"] = "SteelSeries", ["hyperx"] = "HyperX",
        ["xbox-controller"] = "Xbox controller", ["dualsense"] = "DualSense controller", ["8bitdo"] = "8BitDo controller",
        ["turtle-beach"] = "Turtle Beach / ROCCAT", ["cooler-master"] = "Cooler Master", ["thrustmaster"] = "Thrustmaster",
        ["fanatec"] = "Fanatec", ["moza"] = "MOZA Racing", ["elgato"] = "Elgato", ["wooting"] = "Wooting", ["keychron"] = "Keychron",
        ["endgame-gear"] = "Endgame Gear", ["lg-monitor"] = "LG monitor", ["samsung-monitor"] = "Samsung monitor",
        ["dell-monitor"] = "Dell / Alienware monitor", ["windows"] = "Windows updates",
    };

    /// <summary>Human label for a brand id (falls back to the id itself, or "" for null).</summary>
    public static string DisplayName(string id)
    {
        if (id == null) return "";
        return BrandNames.TryGetValue(id, out var v) ? v : id;
    }

    /// <summary>
    /// NVIDIA's raw WMI DriverVersion ("32.0.15.7144") is not what GeForce Experience/NVIDIA App
    /// shows. The display version is built from the last digit of the third part and the fourth part:
    /// (15 % 10) * 10000 + 7144 = 57144 -> 571.44. Non-NVIDIA / non-4-part versions pass through.
    /// </summary>
    public static string TranslateNvidiaVersion(string rawVersion, string provider)
    {
        if (string.IsNullOrEmpty(rawVersion)) return "";
        // The provider, not the version string, decides whether the NVIDIA rule applies.
        if (string.IsNullOrEmpty(provider) || provider.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) < 0)
            return rawVersion;
        var mk = rawVersion.Trim().Split('.');
        if (mk.Length != 4) return rawVersion;
        if (!long.TryParse(mk[0], out _) || !long.TryParse(mk[1], out _)
            || !long.TryParse(mk[2], out var d2) || !long.TryParse(mk[3], out var e2)) return rawVersion;
        // long.TryParse accepts a leading minus, and a negative part would make the modulo and
        // division print a signed, malformed version.
        if (d2 < 0 || e2 < 0) return rawVersion;
        // The digit arithmetic follows the summary's worked example; only the last digit of the
        // third part is kept, so "32.0.25.7144" also yields 571.44.
        var combined = (d2 % 10) * 10000 + e2;
        // Major and minor are split at two digits, and D2 keeps a leading zero: 57104 becomes
        // "571.04", not "571.4".
        return (combined / 100) + "." + (combined % 100).ToString("D2");
    }

    /// <summary>
    /// Microsoft's inbox display driver reports the fixed DriverDate "2006-06-21" — it is NOT newer
    /// than a real NVIDIA/AMD driver, so we must not surface it as a latest_installed_version.
    /// </summary>
    public static bool IsGenericInboxDriver(string provider, string date)
    {
        // The date must already be in yyyy-MM-dd form; the comparison is exact.
        return !string.IsNullOrEmpty(provider) && provider.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0
            && date == "2006-06-21";
    }

    /// <summary>Normalise a driver date to "YYYY-MM-DD" for sortable comparison against the catalogue's primary_date.</summary>
    public static string FormatDriverDate(object v)
    {
        if (v == null) return "";
        if (v is DateTime dt) return dt.ToString("yyyy-MM-dd");
        var m = (v.ToString() ?? "").Trim();
        if (m.Length == 0) return "";
        // Patterns are anchored only at the start, so trailing time text is ignored. The compact
        // form also covers WMI datetimes like "20230115000000.000000-000".
        Match x = Regex.Match(m, @"^(\d{4})-(\d{2})-(\d{2})");
        if (x.Success) return x.Groups[1].Value + "-" + x.Groups[2].Value + "-" + x.Groups[3].Value;
        x = Regex.Match(m, @"^(\d{4})(\d{2})(\d{2})");
        if (x.Success) return x.Groups[1].Value + "-" + x.Groups[2].Value + "-" + x.Groups[3].Value;
        // Fields are not range-checked; the numbers are reordered as read.
        x = Regex.Match(m, @"^(\d{1,2})/(\d{1,2})/(\d{4})");
        if (x.Success)
        {
            int mm = int.Parse(x.Groups[1].Value), dd = int.Parse(x.Groups[2].Value), yy = int.Parse(x.Groups[3].Value);
            // PowerShell prints en-US dates as month/day/year.
            return string.Format("{0:D4}-{1:D2}-{2:D2}", yy, mm, dd);
        }
        // DateTime.TryParse uses the current culture for any remaining form. Anything unparseable
        // becomes "".
        if (DateTime.TryParse(m, out var d)) return d.ToString("yyyy-MM-dd");
        return "";
    }

    /// <summary>Derive the brand ids a machine has hardware for, from raw facts.</summary>
    public static List<string> MapToBrands(HardwareFacts f)
    {
        var set = new HashSet<string>();
        if (f == null) return new List<string>();

        // GPUs (may be several: iGPU + dGPU, or generic "Microsoft Basic Display" alongside a real card).
        foreach (var gpu in f.Gpus)
        {
            string g = (gpu ?? "").ToLowerInvariant();
            if (g.Contains("nvidia") || g.Contains("geforce")) set.Add("nvidia");
            // These are separate ifs, so one GPU string can add several brands. The word boundary
            // keeps "amd" inside longer words from matching.
            if (g.Contains("radeon") || Regex.IsMatch(g, @"\bamd\b")) set.Add("amd-radeon");
            // Both the whole word "arc" and "intel" are required.
            if (Regex.IsMatch(g, @"\barc\b") && g.Contains("intel")) set.Add("intel-arc");
        }

        // CPUs: AMD processor names ("AMD Ryzen 7 5800X 8-Core Processor") must map to the AMD chipset/packs too.
        foreach (var cpu in f.Cpus)
        {
            string c = (cpu ?? "").ToLowerInvariant();
            if (c.Contains("genuineintel") || c.Contains("intel")) set.Add("intel-cpu");
            if (c.Contains("authenticamd") || c.Contains("ryzen") || Regex.IsMatch(c, @"\bamd\b"))
            {
                set.Add("amd-ryzen");
                set.Add("amd-chipset");
            }
        }

        // Motherboard (Manufacturer|Product|BiosVersion|BiosDateIso from the platform layer).
        foreach (var b in f.Boards)
        {
            string low = (b ?? "").ToLowerInvariant();
            // else-if gives each board line at most one brand, with ASUS checked first.
            if (low.Contains("asus")) set.Add("asus");
            else if (low.Contains("micro-star") || Regex.IsMatch(low, @"\bmsi\b")) set.Add("msi");
            else if (low.Contains("gigabyte")) set.Add("gigabyte");
            else if (low.Contains("asrock")) set.Add("asrock");
        }

        // Network adapters that are real hardware (Hyper-V / Bluetooth / VPN virtual adapters intentionally do NOT match these patterns but realtek/intel live on real boards).
        foreach (var n in f.Network)
        {
            string low = (n ?? "").ToLowerInvariant();
            if (low.Contains("realtek")) set.Add("realtek");
            if ((low.Contains("killer") || (low.Contains("intel") && !low.Contains("virtual")))) set.Add("intel-network");
        }

        // USB peripherals by vendor ID (VID_xxxx in the PnP instance path).
        foreach (var u in f.Usb)
        {
            string id = (u ?? "").ToUpperInvariant();
            // Vendor text is everything after the first "|". Without a pipe it is "", so the
            // name-gated cases below never match.
            string vname = id.Contains("|") ? id.Substring(id.IndexOf('|') + 1) : "";
            Match m = Regex.Match(id, @"VID_([0-9A-F]{4})");
            Match m2 = Regex.Match(id, @"VID&[0-9A-F]{4}([0-9A-F]{4})"); // devnode-style vendor field
            string vid = m.Success ? m.Groups[1].Value : (m2.Success ? m2.Groups[1].Value : "");
            switch (vid)
            {
                case "046D": set.Add("logitech"); break;
                case "1532": set.Add("razer"); break;
                case "1B1C": set.Add("corsair"); break;
                case "1038": set.Add("steelseries"); break;
                // These two vendor IDs count as HyperX only when the name says so.
                case "03F0":
                case "0951":
                    if (vname.Contains("HYPERX")) set.Add("hyperx");
                    break;
                case "045E":
                    if (vname.Contains("XBOX")) set.Add("xbox-controller");
                    break;
                case "054C": set.Add("dualsense"); break;
                case "2DC8": set.Add("8bitdo"); break;
                case "0B05":
                    if (vname.Contains("ROG") || vname.Contains("ASUS")) set.Add("asus");
                    break;
            }
            // Keep the name-based fallback for any Xbox-branded node we did not vendor-match.
            if (vid == "" && vname.Contains("XBOX") && vname.Contains("CONTROLLER")) set.Add("xbox-controller");
        }

        // Monitor branding (ACPI maker code before the "|": LG -> GSM).
        foreach (var mon in f.Monitors)
        {
            string s = mon ?? "";
            if (s.Contains("|")) s = s.Substring(0, s.IndexOf('|'));
            switch (s.Trim().ToUpperInvariant())
            {
                case "GSM": set.Add("lg-monitor"); break;
                case "SAM": set.Add("samsung-monitor"); break;
                case "DEL":
                case "AWD": set.Add("dell-monitor"); break; // Alienware panels report DEL (or AWD) as well
            }
        }

        // Return in fixed priority order for determinism.
        var result = new List<string>();
        // Output follows BrandIds order, so a brand missing from BrandIds would be silently
        // dropped.
        foreach (var id in BrandIds) if (set.Contains(id)) result.Add(id);
        return result;
    }

    /// <summary>The brand ids present in a device list, in fixed priority order.</summary>
    public static List<string> BrandsOf(List<HardwareDevice> devices)
    {
        var set = new HashSet<string>();
        if (devices != null)
        {
            foreach (var d in devices)
                if (d != null && d.Brand != "") set.Add(d.Brand);
        }
        var result = new List<string>();
        foreach (var id in BrandIds) if (set.Contains(id)) result.Add(id);
        return result;
    }

    // -------- structured device list (the Hardware section + pack-variant picker) --------

    public static readonly string[] Kinds = { "gpu", "cpu", "chipset", "board", "storage", "monitor", "mouse", "keyboard", "headset", "peripheral", "gamepad", "wheel", "network", "audio", "os" };

    /// <summary>
    /// Parallel to Kinds by index: adding or reordering a kind needs its label at the same
    /// position, or KindLabel returns the wrong text.
    /// </summary>
    private static readonly string[] KindLabels =
    {
        "graphics card", "processor", "chipset", "motherboard", "storage", "monitor", "mouse", "keyboard", "headset",
        "mouse / keyboard", "controller", "racing wheel", "network adapter", "sound", "Windows",
    };

    public static string KindLabel(string kind)
    {
        int i = Array.IndexOf(Kinds, kind);
        // An unknown kind is returned unchanged as its own label.
        return i < 0 ? kind : KindLabels[i];
    }

    // Words that carry no product identity on their own (bus, class and vendor noise)
    private static readonly HashSet<string> Filler = new(StringComparer.OrdinalIgnoreCase)
    {
        "usb","hid","compliant","input","device","devices","composite","receiver","wireless","wired",
        "controller","game","gaming","keyboard","mouse","audio","pnp","sound","standard","generic","consumer","control",
        "system","vendor","defined","virtual","headset","headphones","hands","free","hands-free","stereo","the","and","for",
        "of","with","windows","interface","dongle","adapter","bluetooth","le","high","definition","monitor","pnp","unknown",
        "microsoft","sony","logitech","razer","corsair","steelseries","hyperx","kingston","hp","asus","rog","8bitdo","g","inc",
        "corp","corporation","co","ltd","speakers","microphone","information","service","attribute","profile","access",
        "battery","gatt","scan","parameters","over","notification","enumerator","protocol","transport","firmware","update",
        "dfu","bootloader","ag","avrcp","a2dp","remote","media","port","serial","class",
    };

    /// <summary>True when a PnP/driver name carries no real product identity (root hubs, the bare "Microsoft" vendor tag, bus noise) — so it must never be shown as a device.</summary>
    public static bool IsGenericName(string name)
    {
        string s = Clean(name);
        if (s == "") return true;
        // A name is generic only when every alphanumeric token is filler. Hyphens split tokens, so
        // "hands-free" is checked as "hands" and "free".
        foreach (string t in Regex.Split(s, "[^A-Za-z0-9]+"))
            if (t != "" && !Filler.Contains(t)) return false;
        return true;
    }

    public static string Clean(string name)
    {
        string s = Regex.Replace(name ?? "", @"\((R|TM|C)\)|®|™|©", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"[\x00-\x1F]", " ");
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // Names are capped at 60 characters and trimmed again so the cut leaves no trailing space.
        return s.Length <= 60 ? s : s.Substring(0, 60).Trim();
    }

    /// <summary>Vendor-ID fallback for controllers/wheels/streaming gear that doesn't self-identify in its USB name.</summary>
    private static string UsbBrand(string vid, string kind, string name)
    {
        string n = (name ?? "").ToUpperInvariant();
        switch (vid)
        {
            case "046D": return "logitech";
            case "1532": return "razer";
            case "1B1C": return "corsair";
            case "1038": return "steelseries";
            case "03F0":
            // These IDs give hyperx by name or by headset kind. Other kinds from them stay
            // unbranded.
            case "0951": return (n.Contains("HYPERX") || kind == "headset") ? "hyperx" : "";
            // Microsoft and Sony vendor IDs are branded only for gamepads.
            case "045E": return kind == "gamepad" ? "xbox-controller" : "";
            case "054C": return kind == "gamepad" ? "dualsense" : "";
            case "2DC8": return "8bitdo";
            case "10F5":
            case "1E7D": return "turtle-beach";
            case "2516": return "cooler-master";
            case "044F": return "thrustmaster";
            case "0EB7": return "fanatec";
            case "346E": return "moza";
            case "0FD9": return "elgato";
            case "31E3": return "wooting";
            case "3434": return "keychron";
            case "3367": return "endgame-gear";
            case "0B05": return "asus";
            default: return "";
        }
    }

    /// <summary>Normalise a PnP instance path to a comparable "VID:PID" key, or "" when non-USB/unparseable.</summary>
    public static string VidPid(string id)
    {
        string u = (id ?? "").ToUpperInvariant();
        Match m = Regex.Match(u, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})");
        if (m.Success) return m.Groups[1].Value + ":" + m.Groups[2].Value;
        // Longer prefixes are tried first, so "VID&0002046D_PID&C52B" reads 0002 plus vendor 046D
        // rather than 00 plus 02046D.
        m = Regex.Match(u, @"VID&(0001|0002|01|02)([0-9A-F]{4})_PID&([0-9A-F]{4})"); // Bluetooth 0001/0002, devnode 01/02
        // A prefix ending in 1 (0001 or 01) gives a "BT" key, so "VID&0001046D_PID&B023" becomes
        // "BT046D:B023" and never groups with the USB key "046D:B023".
        if (m.Success) return (m.Groups[1].Value.EndsWith("1") ? "BT" : "") + m.Groups[2].Value + ":" + m.Groups[3].Value;
        return "";
    }

    private static bool Has(string s, string pattern)
    {
        return Regex.IsMatch(s ?? "", pattern, RegexOptions.IgnoreCase);
    }

    /// <summary>Normalise raw hardware facts into the cleaned, brand-tagged, de-duplicated device list the Hardware section shows. Pure: no WMI, fully testable.</summary>
    public static List<HardwareDevice> MapToDevices(HardwareFacts f)
    {
        var devices = new List<HardwareDevice>();
        if (f == null) return devices;

        // GPUs: name parts|DriverVersion|DriverDate per line (drops virtual adapters; normalises the vendor prefix on the name; carries the driver version and date).
        foreach (var l in f.Gpus)
        {
            string line = l ?? "";
            string name = line;
            string version = "";
            string date = "";
            if (line.Contains("|"))
            {
                string[] p = line.Split('|');
                // With four or more parts the name spans the first two, and parts beyond the
                // fourth are ignored. With three parts it is name|version|date.
                if (p.Length >= 4) { name = p[0] + " " + p[1]; version = p[2]; date = p[3]; }
                else if (p.Length == 3) { name = p[0]; version = p[1]; date = p[2]; }
                else name = p[0];
            }
            string c = Clean(name);
            if (c == "") continue;
            if (Has(c, @"basic display|basic render|remote|virtual|parsec|citrix|displaylink|meta |spacedesk|idd")) continue;
            // NVIDIA wins over AMD, which wins over Intel. Any Intel-named GPU is tagged
            // intel-arc, not only Arc cards.
            string brand = Has(c, @"nvidia|geforce") ? "nvidia" : (Has(c, @"radeon|\bamd\b|advanced micro") ? "amd-radeon" : (Has(c, @"intel") ? "intel-arc" : ""));
            // The full vendor prefix is stripped and a short one re-added: "Advanced Micro
            // Devices, Inc. Radeon RX 7800 XT" becomes "AMD Radeon RX 7800 XT", and "NVIDIA
            // GeForce RTX 4070" comes back unchanged.
            c = Regex.Replace(c, @"^(NVIDIA|Intel Corporation|Advanced Micro Devices, Inc\.)\s+", "", RegexOptions.IgnoreCase);
            if (brand == "intel-arc" && !Has(c, @"^intel")) c = "Intel " + c;
            if (brand == "nvidia" && !Has(c, @"^nvidia")) c = "NVIDIA " + c;
            if (brand == "amd-radeon" && !Has(c, @"^amd")) c = "AMD " + c;
            Add(devices, "gpu", brand, c, version, date);
        }

        // CPU
        bool amdCpu = false;
        foreach (var cpu in f.Cpus)
        {
            string c = Clean(cpu);
            if (c == "") continue;
            // Intel is tested first, so a string containing both vendors is tagged intel-cpu.
            string brand = Has(c, @"intel") ? "intel-cpu" : (Has(c, @"authenticamd|ryzen|\bamd\b") ? "amd-ryzen" : "");
            if (brand == "amd-ryzen") amdCpu = true;
            c = Regex.Replace(c, @"^(GenuineIntel|AuthenticAMD)\s+", "", RegexOptions.IgnoreCase);
            // "AMD Ryzen 7 5800X 8-Core Processor" becomes "AMD Ryzen 7 5800X". "Intel(R) Core(TM)
            // i7-9700K CPU @ 3.60GHz", already cleaned, becomes "Intel Core i7-9700K".
            c = Regex.Replace(c, @"\s*(\d+-Core Processor|Processor|CPU @ .*|w/ Radeon.*|with Radeon.*)$", "", RegexOptions.IgnoreCase).Trim();
            Add(devices, "cpu", brand, c);
        }
        // One chipset row is added after the loop, however many AMD CPU lines there are.
        if (amdCpu) Add(devices, "chipset", "amd-chipset", "AMD chipset");

        // Motherboard: "Manufacturer|Product|BiosVersion|BiosDateIso".
        foreach (var bl in f.Boards)
        {
            string[] p = (bl ?? "").Split('|');
            string mfg = p.Length > 0 ? p[0] : "";
            string prod = p.Length > 1 ? Clean(p[1]) : "";
            // BIOS version and date fall back to the machine-wide values only when this line lacks
            // those parts.
            string bver = p.Length > 2 ? p[2] : (f.BiosVersion ?? "");
            string bdate = p.Length > 3 ? p[3] : (f.BiosDate ?? "");
            string low = mfg.ToLowerInvariant();
            string brand = "";
            string makerName = "";
            if (low.Contains("asus")) { brand = "asus"; makerName = "ASUS"; }
            else if (low.Contains("micro-star") || Regex.IsMatch(low, @"\bmsi\b")) { brand = "msi"; makerName = "MSI"; }
            else if (low.Contains("gigabyte")) { brand = "gigabyte"; makerName = "Gigabyte"; }
            else if (low.Contains("asrock")) { brand = "asrock"; makerName = "ASRock"; }
            // A placeholder product name falls back to a generic motherboard name under the known brand.
            if (brand == "" || prod == "" || Has(prod, @"^(default string|to be filled|not applicable|none|base board)"))
            {
                // A board whose maker is not one of the four known brands is dropped even when it
                // has a product name.
                if (brand != "") Add(devices, "board", brand, makerName + " motherboard", bver, bdate);
                continue;
            }
            // "ROG STRIX B550-F" becomes "ASUS ROG STRIX B550-F", while a product already starting
            // with the maker name is kept as is.
            Add(devices, "board", brand, prod.StartsWith(makerName, StringComparison.OrdinalIgnoreCase) ? prod : makerName + " " + prod, bver, bdate);
        }

        // Storage (removable/USB drives are filtered out — they're volumes, not part of the system)
        if (f.Disks != null)
        {
            foreach (var d in f.Disks)
            {
                if (d == null) continue;
                string model = Clean(d.Model);
                if (model == "") continue;
                string iface = (d.Interface ?? "").ToUpperInvariant();
                string pnp = (d.PnpId ?? "").ToUpperInvariant();
                string media = (d.MediaType ?? "").ToLowerInvariant();
                // Any one of the three signals is enough to skip the disk.
                if (iface == "USB" || pnp.StartsWith("USB") || media.Contains("removable")) continue;
                if (Has(model, @"virtual|vhd|ramdisk|vmware|vbox|qemu") || Has(pnp, @"virtual|vhd|ramdisk|vmware|vbox|qemu")) continue;
                string brand = Has(model, @"corsair") ? "corsair" : "";
                string fw = Clean(d.Firmware);
                // Disk firmware is carried as the version. Disks get no date.
                Add(devices, "storage", brand, model, fw, "");
            }
        }

        // Monitors
        foreach (var ml in f.Monitors)
        {
            string s = ml ?? "";
            string mfg = s.Contains("|") ? s.Substring(0, s.IndexOf('|')) : s;
            string mname = s.Contains("|") ? Clean(s.Substring(s.IndexOf('|') + 1)) : "";
            mfg = mfg.Trim().ToUpperInvariant();
            string mbrand = mfg == "GSM" ? "lg-monitor" : (mfg == "SAM" ? "samsung-monitor" : (mfg == "DEL" || mfg == "AWD" ? "dell-monitor" : ""));
            // Many panels report the ACPI maker code as their EDID name (e.g. "SAM"): treat identifier-ish names as absent and fall back to a friendly brand name, so the monitor is still listed under its brand.
            if (mname == "" || IsGenericName(mname))
            {
                if (mbrand == "") continue;
                // mbrand is non-empty here, and all three monitor brands have MakerShort keys.
                mname = MakerShort[mbrand] + " monitor";
            }
            else if (mbrand == "dell-monitor" && Has(mname, @"^AW\d")) mname = "Alienware " + mname;
            else if (mbrand != "" && !mname.StartsWith(MakerShort[mbrand], StringComparison.OrdinalIgnoreCase) && !(mbrand == "dell-monitor" && Has(mname, @"^alienware"))) mname = MakerShort[mbrand] + " " + mname;
            Add(devices, "monitor", mbrand, mname);
        }

        // Network (real adapters only — no VPN/Hyper-V/Bluetooth/tunnel virtuals)
        foreach (var n in f.Network)
        {
            string c = Clean(n);
            if (c == "" || Has(c, @"virtual|vpn|\btap\b|tunnel|miniport|bluetooth|hyper-v|vmware|virtualbox|loopback|wintun|wireguard|npcap|debug|zerotier|tailscale|\bwan\b|wi-fi direct|teredo|isatap|ras async")) continue;
            string brand = Has(c, @"realtek") ? "realtek" : (Has(c, @"killer|intel") ? "intel-network" : "");
            // The lookahead strips a vendor word only when more text follows, so a bare "Intel" is
            // never emptied. "Intel Corporation" is tried before "Intel".
            c = Regex.Replace(c, @"^(Realtek|Intel Corporation|Intel|Rivet Networks|MediaTek, Inc\.|MediaTek|Qualcomm|Microsoft)\s+(?=\S)", "", RegexOptions.IgnoreCase);
            Add(devices, "network", brand, c);
        }

        // Peripherals: a mouse/keyboard/headset/gamepad is often represented BY SEVERAL PnP nodes (RGB bridge + controller + dongle, each with its own product string), so group nodes by VID:PID and keep only the best one — the highest PnP class hint whose name is real product identity, never a bus/lighting/PSU/root-hub/generic node.
        var groups = new Dictionary<string, List<PnpRow>>();
        var order = new List<string>();
        foreach (var d in f.Devices)
        {
            if (d == null) continue;
            string key = VidPid(d.Id);
            // Nodes without a parseable VID:PID are never grouped. Only MEDIA-class ones are kept,
            // as audio devices.
            if (key == "")
            {
                // Non-USB sound devices are listed by name, skipping GPU, virtual and software audio
                if (d.Class == "MEDIA" && !Has(Clean(d.Name), @"nvidia|amd high definition|display audio|intel.*(smart sound|display)|virtual|steam streaming|nahimic|sonic studio|voicemeeter|vb-audio|oculus|ndi"))
                {
                    string nm = Clean(d.Name);
                    if (nm != "") Add(devices, "audio", Has(nm, @"realtek") ? "realtek" : "", nm);
                }
                continue;
            }
            List<PnpRow> grp;
            // Dictionary enumeration order is not guaranteed, so this list keeps groups in
            // first-seen order for a repeatable device list.
            if (!groups.TryGetValue(key, out grp)) { grp = new List<PnpRow>(); groups[key] = grp; order.Add(key); }
            grp.Add(d);
        }
        foreach (string key in order)
        {
            var grp = groups[key];
            string vid = key.Substring(0, key.IndexOf(':'));
            bool inMouse = false, inKeyboard = false, inMedia = false, inGamepad = false, inCamera = false, inPeripheralBus = false;
            string bestName = "", bestVersion = "", bestDate = "";
            foreach (var d in grp)
            {
                string cls = d.Class ?? "";
                // The else-if chain gives each node at most one class flag. The gamepad name test
                // runs only when the class matched none of the earlier ones.
                if (cls == "Mouse") inMouse = true;
                else if (cls == "Keyboard") inKeyboard = true;
                else if (cls == "MEDIA" || cls == "AudioEndpoint") inMedia = true;
                else if (cls == "XnaComposite" || cls == "XboxComposite" || Has(d.Name, @"game controller|gamepad|joystick")) inGamepad = true;
                else if (cls == "Camera" || cls == "Image") inCamera = true;
                else if (cls == "DiskDrive" || cls == "WPD" || cls == "Printer" || cls == "SmartCardReader" || cls == "Biometric") inPeripheralBus = true; // a phone/printer/card reader with a driver that mis-reads as a match must never surface
                foreach (string src in new[] { d.BusName, d.Name })
                {
                    // The longest non-generic text among every node's BusName and Name wins,
                    // whichever node it came from.
                    if (!IsGenericName(src) && Clean(src).Length > bestName.Length) bestName = Clean(src);
                }
                // Version and date come from the first node that has them, independently of which
                // node supplied the name.
                if (bestVersion == "" && !string.IsNullOrEmpty(d.DriverVersion)) bestVersion = d.DriverVersion;
                if (bestDate == "" && !string.IsNullOrEmpty(d.DriverDate)) bestDate = d.DriverDate;
            }

            // Hard excludes across the whole group (any node qualifies the group).
            if (inCamera || inPeripheralBus) continue;
            // The blob joins the raw names of all nodes, so keyword tests see every node even when
            // the best name lacks the word.
            string blob = bestName + " " + string.Join(" ", grp.ConvertAll(delegate(PnpRow r) { return r.Name + " " + r.BusName; }).ToArray());
            bool looksLikeAccessory = Has(blob, @"\bled\b|\brgb\b|argb|aura|lighting|\bfans?\b|cooler|\bpump\b|\baio\b|commander|\bhub\b|bridge|polychrome|mystic light|power supply|\bpsu\b|\bups\b|charging|charger");

            // Decide the kind strictly: a decidable "wheel"/"gamepad" or "headset"/"keyboard"/"mouse" wins; a mixed Mouse+Keyboard node falls back to name keywords; else it's skipped.
            string api;
            // Order decides the kind: wheel is tested before gamepad, so a wheel whose nodes say
            // "controller" is still a wheel.
            if (Has(blob, @"\bwheel\b|racing|\bG(29|92[03])\b|fanatec|thrustmaster|moza")) api = "wheel";
            else if (inGamepad || (!looksLikeAccessory && Has(blob, @"controller|gamepad|dualsense|dualshock|xbox|joy-?con"))) api = "gamepad";
            else if (Has(bestName, @"headset|headphone|earbuds")) api = "headset";
            else if (Has(bestName, @"keyboard|\bkbd\b")) api = "keyboard";
            else if (Has(bestName, @"\bmouse\b|\bmice\b")) api = "mouse";
            else if (inMedia && !inMouse && !inKeyboard) api = Has(blob, @"\bmic\b|microphone|yeti|\bwave\b|quadcast|seiren") ? "audio" : "headset";
            else if (inKeyboard && !inMouse) api = "keyboard";
            else if (inMouse && !inKeyboard) api = "mouse";
            else if (!inMouse && !inKeyboard) continue;
            else if (Has(bestName, @"\bcloud\b|arctis|kraken|blackshark|barracuda|virtuoso|\bnari\b|\bhs\d{2}|astro a\d|\bG(33[25]|43[25]|53[35]|63[35]|73[35]|93[35])\b")) api = "headset";
            else if (Has(bestName, @"huntsman|blackwidow|ornata|cynosa|deathstalker|\bapex\b|\bk\d{2,3}\b|alloy|\bG(213|413|51[0-3]|61\d|71\d|81\d|91\d)\b")) api = "keyboard";
            else if (Has(bestName, @"deathadder|viper|basilisk|naga|orochi|cobra|superlight|\bG\d{3}\b|aerox|rival|pulsefire|dark core|harpoon|sabre|ironclaw|nightsword|scimitar|katar|mx master|mx anywhere")) api = "mouse";
            else api = "peripheral";

            string brand = UsbBrand(vid, api, bestName + " " + blob);
            // A bare Realtek node is a motherboard codec (already listed as an audio device above) — never a peripheral.
            if (api == "audio" && brand == "realtek") brand = "";
            // A group with no identifying name is listed only when its vendor maps to a brand, for
            // example "Logitech mouse".
            if (bestName == "")
            {
                if (brand == "") continue;
                bestName = MakerShort[brand] + " " + KindLabel(api);
            }
            else if (brand != "" && MakerShort.ContainsKey(brand) && bestName.IndexOf(MakerShort[brand].Split(' ')[0], StringComparison.OrdinalIgnoreCase) < 0
                     && !(brand == "xbox-controller" && Has(bestName, @"xbox")) && !(brand == "dualsense" && Has(bestName, @"dualsense|dualshock")))
            {
                // Only the first word of the short maker name is searched for, so "ASUS ROG" is
                // skipped for a name that already says "ASUS".
                bestName = MakerShort[brand] + " " + bestName;
            }
            Add(devices, api, brand, bestName, bestVersion, bestDate);
        }

        // OS
        string osName = Regex.Replace(f.Windows ?? "", @"^Microsoft\s+", "", RegexOptions.IgnoreCase);
        // The OS row is always added, with "Windows" when the caption cleans to nothing.
        Add(devices, "os", "windows", Clean(osName) != "" ? Clean(osName) : "Windows");

        // Order by fixed category priority for deterministic display
        var ordered = new List<HardwareDevice>();
        // Only kinds in Kinds survive this pass, so every kind given to Add must be listed there.
        // Within a kind, insertion order is kept.
        foreach (var k in Kinds)
            foreach (var d in devices)
                if (d.Kind == k) ordered.Add(d);
        return ordered;
    }

    private static readonly Dictionary<string, string> MakerShort = new()
    {
        ["logitech"] = "Logitech", ["razer"] = "Razer", ["corsair"] = "Corsair", ["steelseries"] = "SteelSeries",
        ["hyperx"] = "HyperX", ["asus"] = "ASUS ROG", ["xbox-controller"] = "Xbox", ["dualsense"] = "PlayStation",
        ["8bitdo"] = "8BitDo", ["turtle-beach"] = "Turtle Beach", ["cooler-master"] = "Cooler Master",
        ["thrustmaster"] = "Thrustmaster", ["fanatec"] = "Fanatec", ["moza"] = "MOZA", ["elgato"] = "Elgato",
        ["wooting"] = "Wooting", ["keychron"] = "Keychron", ["endgame-gear"] = "Endgame Gear",
        ["lg-monitor"] = "LG", ["samsung-monitor"] = "Samsung", ["dell-monitor"] = "Dell", ["realtek"] = "Realtek", ["intel-network"] = "Intel",
    };

    private static void Add(List<HardwareDevice> list, string kind, string brand, string name)
    {
        Add(list, kind, brand, name, "", "");
    }

    private static void Add(List<HardwareDevice> list, string kind, string brand, string name, string version, string date)
    {
        name = Clean(name);
        if (name == "") return;
        // Duplicates are matched on kind plus cleaned name, ignoring case, so the same product
        // reported by several rows appears once.
        foreach (var d in list) if (d.Kind == kind && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) return;
        // The cap is checked after the duplicate test. Rows beyond the 40th are dropped, and since
        // the OS row is added last it is the first to go.
        if (list.Count >= 40) return; // safety cap
        version = Clean(version);
        if (version.Length > 40) version = version.Substring(0, 40).Trim();
        date = (date ?? "").Trim();
        // Only dates already in yyyy-MM-dd form are kept. Callers must normalise first, for
        // example with FormatDriverDate.
        if (!Regex.IsMatch(date, @"^\d{4}-\d{2}-\d{2}$")) date = ""; // normalised ISO date only (never garbled)
        list.Add(new HardwareDevice(kind, brand, name, version, date));
    }

    /// <summary>Decode a ushort[] EDID text field (e.g. a monitor's user-friendly name) into a string.</summary>
    public static string EdidText(object v)
    {
        // Anything other than a ushort[], including null, gives "".
        if (v is not ushort[] u) return "";
        var sb = new System.Text.StringBuilder();
        // Zero code units are skipped, so padding anywhere in the field disappears.
        foreach (var c in u) if (c != 0) sb.Append((char)c);
        return sb.ToString().Trim();
    }
}

public class DiskRow
{
    public string Model { get; set; } = "";
    public string Firmware { get; set; } = "";
    public string Interface { get; set; } = "";
    public string MediaType { get; set; } = "";
    public string PnpId { get; set; } = "";
}

/// <summary>
/// One PnP/driver row: the node's own enumerative name (PnpEntity.Name / DeviceDescription) vs its driver-provided human name (friendlyName)
/// — "vendor-less" USB HID nodes (e.g. "DFU API Setup Packet" on an ARCTIS headset set) still carry a vendor ID in their instance path but not
/// a single product word; the friendlyName is what tells the truth.
/// </summary>
public class PnpRow
{
    /// <summary>
    /// Parsed by VidPid to group nodes of one physical device.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Compared case-sensitively against exact names like "MEDIA" and "Mouse".
    /// </summary>
    public string Class { get; set; } = "";
    public string Name { get; set; } = "";
    public string BusName { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    public string DriverDate { get; set; } = "";
    public string DriverProvider { get; set; } = "";
}
