using System.Text.RegularExpressions;

namespace BeldaLin.Core.Catalogue;

/// <summary>
/// THE fail-closed auto-tick boundary. Game Mode's safest action is highly automated, so every
/// rule here is conservative.
///
/// Only two buckets may ever be auto-ticked, and only inside a reviewed root:
///   - Cage:   requires an exact file name + PUBLISHER + rooted path.
///   - Close:  requires an exact file name + PUBLISHER + rooted path.
/// Every other bucket (Freeze included) is NEVER auto-ticked — human judgment only.
/// Lean's empty-publisher exception (--fix-paths) is Cage-only and
/// limited to %ProgramFiles%.
/// </summary>
public static class AutoTickRules
{
    /// <summary>The environment-relative vendor install roots an entry's path
    /// must sit under — never C:\Windows\System32.</summary>
    private static readonly string[] AllowedRootVariables =
    [
        "%ProgramFiles%", "%ProgramFiles(x86)%", "%LocalAppData%",
        "%ProgramData%", "%CommonProgramFiles%", "%CommonProgramFiles(x86)%",
    ];

    /// <summary>
    /// Forbidden category phrases: ANY mention of these anywhere in an entry's
    /// identity/reason → not auto-tickable, whatever the bucket. Every hit is
    /// reported.
    /// </summary>
    private static readonly string[] Forbidden =
    [
        // audio
        "audio", "voicemeeter", "voice", "sonar", "nahimic", "dolby", "realtek", "discord",
        "teamspeak", "mumble", "ventrilo", "vivox", "sound",
        // vpn / network filters
        "vpn", "nordvpn", "expressvpn", "wireguard", "openvpn", "tailscale",
        "warp", "network", "proxy",
        // gpu drivers
        "nvidia", "geforce", "radeon", "advanced micro devices", "amd",
        "intel graphics", "gpu",
        // recording / streaming
        "overlay", "graphics", "obs64", "obs32", "obs studio", "obs-studio",
        "streamlabs", "xsplit", "medal", "shadowplay", "capture", "streaming",
        "elgato",
        // security
        "defender", "msmpeng", "antivirus", "antimalware", "kaspersky", "norton",
        "mcafee", "avast", "bitdefender", "malwarebytes", "security", "firewall",
        // anti-cheat
        "anticheat", "anti-cheat", "easyanticheat", "battleye", "vanguard",
        "faceit", "punkbuster", "xigncode", "gameguard",
        // launchers
        "steam", "epic games", "epicgames", "battle.net", "blizzard",
        "originclient", "origin.exe", "ea desktop", "eadesktop", "ea app",
        "ubisoft", "uplay", "gog galaxy", "goggalaxy", "riot", "xbox",
        "launcher", "rockstar", "gamingservices",
    ];

    /// <summary>Peripheral / RGB vendor phrases. Auto-tickable ONLY for Cage
    /// and only when every publisher is on
    /// <see cref="PeripheralAllowList"/>.</summary>
    private static readonly string[] Peripheral =
    [
        "logitech", "lghub", "razer", "synapse", "steelseries", "armoury", "asus",
        "micro-star", "mystic light", "nzxt", "wacom", "signalrgb", "whirlwind",
        "openrgb", "rgb", "corsair", "icue", "peripheral", "lighting", "hyperx",
        "roccat", "turtle beach", "cooler master", "coolermaster", "gigabyte",
        "aorus", "alienware", "lian li", "l-connect", "fancontrol", "hwinfo",
        "msi center",
    ];

    /// <summary>Vendors trusted for peripheral-software auto-tick (Corsair =
    /// user decision). These bypass ONLY the peripheral-vector
    /// forbidden flag — never audio/vpn/gpu/launcher identity.</summary>
    public static readonly IReadOnlyList<string> PeripheralAllowList = ["Corsair"];

    /// <summary>Case-insensitive match with a leading word boundary — so
    /// "realtek" trips the ban but "discord" does not trip "cord", etc.</summary>
    private static bool Hits(string text, string keyword) =>
        Regex.IsMatch(
            text,
            @"(?<![a-z])" + Regex.Escape(keyword),
            RegexOptions.IgnoreCase);

    /// <summary>
    /// Maps bucket aliases onto the canonical bucket names; an unknown bucket
    /// is returned trimmed as it stands.
    /// </summary>
    public static string NormalizeBucket(string bucket)
    {
        // Trim throws on null, which is why Check passes an empty string instead. 'Kill' becomes
        // 'Close', while an unknown value such as 'Pause' keeps its casing and then fails the
        // Cage/Close gate.
        switch (bucket.Trim().ToLowerInvariant())
        {
            case "cage":
            case "affinitycage":
                return "Cage";
            case "close":
            case "kill":
                return "Close";
            case "freeze":
            case "suspend":
                return "Freeze";
            default:
                return bucket.Trim();
        }
    }

    /// <summary>True when <paramref name="root"/> is one of the environment-
    /// relative vendor roots with a non-empty, traversal-free suffix. This is
    /// the <c>--fix-paths</c> edit gate — a root still containing a raw <c>%</c>
    /// after prefix stripping is a nested variable and is refused.</summary>
    public static bool IsValidRoot(string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        root = root.Trim();
        foreach (string allowed in AllowedRootVariables)
        {
            // The required backslash means a bare '%ProgramFiles%' or '%ProgramFilesX%\Foo' never
            // matches. '%ProgramFiles%\' cannot prefix '%ProgramFiles(x86)%\', so the order of the
            // list does not matter.
            if (!root.StartsWith(allowed + "\\", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Backslashes around the suffix are stripped first, so '%ProgramFiles%\\' leaves
            // nothing and is refused. '..' is refused anywhere in the suffix, even inside a name
            // like 'a..b'.
            string suffix = root[(allowed.Length + 1)..].Trim('\\');
            return suffix.Length > 0
                && !suffix.Contains("..", StringComparison.Ordinal)
                && !suffix.Contains('%');
        }

        return false;
    }

    /// <summary>
    /// True only when the (already file-name-confirmed) path sits under one of
    /// the entry's allow-listed roots: expand the env var, validate it is an
    /// ABSOLUTE path (a '%USERPROFILE%%ProgramFiles%' combo must never expand
    /// to a bogus rooted-looking path), then require an ordinal
    /// directory-boundary prefix so sibling folders like
    /// '...\Razer\Synapse10\AppData\...' CANNOT slip under a Razer\Synapse
    /// root, and '..' traversal that escapes the folder is refused by
    /// normalization. Empty/unset env var → treated as not allowed.
    /// </summary>
    public static bool PathIsUnderRoots(
        string? path,
        IEnumerable<string>? roots,
        Func<string, string?>? env = null)
    {
        if (string.IsNullOrWhiteSpace(path) || roots is null)
        {
            return false;
        }

        env ??= Environment.GetEnvironmentVariable;
        try
        {
            // GetFullPath would resolve a relative or drive-relative path such as 'C:a.exe'
            // against the working directory, so such paths are refused first.
            if (!Path.IsPathFullyQualified(path))
            {
                return false;
            }

            // GetFullPath collapses '..' before the prefix test, so 'C:\Program
            // Files\Foo\..\..\Temp\a.exe' is compared as 'C:\Temp\a.exe'.
            string full = Path.GetFullPath(path);
            foreach (string root in roots)
            {
                if (!IsValidRoot(root))
                {
                    continue;
                }

                // IsValidRoot has confirmed that the root opens with an allowed variable, so the
                // next '%' closes its name. For '%ProgramFiles%\Foo', env is asked for
                // 'ProgramFiles' and '\Foo' is kept as the suffix.
                int close = root.IndexOf('%', 1);
                string? expanded = env(root[1..close]);
                // A variable set to a relative value would resolve against the working directory,
                // so only a fully qualified expansion counts.
                if (string.IsNullOrWhiteSpace(expanded)
                    || !Path.IsPathFullyQualified(expanded))
                {
                    continue;
                }

                // The expanded root is normalized and stripped of its trailing separator so
                // exactly one can be added back. With rooted 'C:\Program Files\Razer\Synapse',
                // 'C:\Program Files\Razer\Synapse\x.exe' matches, but the root folder itself never
                // does.
                string rooted = Path.GetFullPath(Path.Combine(
                        expanded, root[(close + 1)..].TrimStart('\\')))
                    .TrimEnd(Path.DirectorySeparatorChar);
                if (full.StartsWith(rooted + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (ArgumentException)
        {
            // ADS-only names, trailing-dot tricks etc. → not allow-listed.
        }
        catch (NotSupportedException)
        {
        }
        // Reached when no root matches or the framework rejects the path, so every failure reads
        // as not allow-listed.
        return false;
    }

    /// <summary>The <c>--fix-paths</c> and in-app auto-tick eligibility rule
    /// in one place: is <paramref name="e"/> safe to auto-tick? Returns the
    /// blocking reasons; empty means eligible. Every gate is fail-closed.</summary>
    public static IReadOnlyList<string> Check(KnownAppsCatalogue.CatalogueEntry e)
    {
        var issues = new List<string>();
        // A null Match yields empty lists, so the entry is reported as missing names and
        // publishers instead of throwing.
        List<string> names = e.Match?.FileNames ?? [];
        List<string> publishers = e.Match?.Publishers ?? [];
        List<string> products = e.Match?.Products ?? [];

        if (names.Count == 0)
        {
            issues.Add("needs an exact file name");
        }

        if (publishers.Count == 0)
        {
            issues.Add("needs a publisher: never matched by name alone");
        }

        // A single blank name blocks the whole entry rather than being skipped.
        if (e.AutoTickPublishers is null
            || e.AutoTickPublishers.Count == 0
            || e.AutoTickPublishers.Any(string.IsNullOrWhiteSpace))
        {
            issues.Add("needs exact autoTickPublishers");
        }

        if (e.AutoTickPathRoots is null
            || e.AutoTickPathRoots.Count == 0
            || e.AutoTickPathRoots.Any(r => !IsValidRoot(r)))
        {
            issues.Add(
                "needs autoTickPathRoots: environment-relative vendor install folders");
        }

        // A null bucket becomes empty, which matches no alias and fails the Cage/Close gate below.
        string bucket = NormalizeBucket(e.Bucket ?? string.Empty);
        if (e.AutoTickAllowEmptyPublisher)
        {
            // Lean is Cage-only and its empty-publisher exception is admin-only
            // under %ProgramFiles% — refused ANYWHERE else:
            // a leanclient.exe dropped in %LocalAppData% must never ride it.
            if (bucket != "Cage")
            {
                issues.Add("an empty publisher is only allowed for Cage");
            }

            // This is stricter than IsValidRoot because every root must start with
            // '%ProgramFiles%\'. '%ProgramFiles(x86)%\Lean' or a null root therefore fails here.
            if (e.AutoTickPathRoots is null
                || e.AutoTickPathRoots.Count == 0
                || e.AutoTickPathRoots.Any(r =>
                    !(r ?? string.Empty).Trim().StartsWith(
                        "%ProgramFiles%\\",
                        StringComparison.OrdinalIgnoreCase)))
            {
                issues.Add("an empty publisher is only allowed under " +
                    "%ProgramFiles% (admin-only folder)");
            }
        }

        if (bucket != "Cage" &&
            bucket != "Close")
        {
            issues.Add($"bucket {bucket} cannot be auto-ticked (never freeze)");
        }

        // Only file names, publishers, products and the reason are scanned, not autoTickPublishers
        // or path roots. A reason that merely mentions 'sound' blocks the entry.
        string text = string.Join(" ", names.Concat(publishers).Concat(products)
            .Append(e.Reason ?? string.Empty));
        // Each keyword reports on its own, so one entry can collect several issues, for example
        // both 'nvidia' and 'geforce'.
        foreach (string hit in Forbidden.Where(k => Hits(text, k)))
        {
            issues.Add($"forbidden category ({hit})");
        }

        if (Peripheral.Any(k => Hits(text, k)))
        {
            if (bucket != "Cage")
            {
                issues.Add("peripheral/RGB software may only be auto-ticked for Cage");
            }

            // This is a substring test, so 'Corsair Memory, Inc.' passes. Every listed publisher
            // must carry an allow-listed vendor, and forbidden hits are still reported separately
            // above.
            if (publishers.Count == 0 || !publishers.All(p =>
                    PeripheralAllowList.Any(a =>
                        p.Contains(a, StringComparison.OrdinalIgnoreCase))))
            {
                issues.Add("peripheral/RGB vendor is not on the auto-tick allow-list");
            }
        }

        // Each failing gate adds its own line, so a caller can show every reason at once.
        return issues;
    }
}
