/*
 * Reports, for a fixed list of game overlays, whether any of their processes are running and,
 * where a settings store can be read, whether the overlay is switched on. DetectAll takes one
 * process snapshot and builds a case-insensitive set of executable names from it. It hands that
 * same set to every detector, so all entries describe one moment. Three detectors also read the
 * registry or settings files through the injected abstractions; the rest report Unknown. The two
 * static parsers are public, so settings text can be checked without any file access.
 */
using BeldaLin.Core.Abstractions;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BeldaLin.Core.Overlays;

/// <summary>
/// One result row. IsRunning comes from the process set. EnabledState is Unknown unless a settings
/// value was actually read. HowToTurnOff is instruction text for the user. StatusNote is set only
/// by EvaluateNvidia.
/// </summary>
public record OverlayInfo(
    string Name,
    bool IsRunning,
    OverlayEnabledState EnabledState,
    string HowToTurnOff,
    string? StatusNote = null);

/// <summary>
/// Holds only the three abstractions and no per-call state, so DetectAll can be called repeatedly
/// and each call re-reads processes, registry and files.
/// </summary>
public class OverlayDetector
{
    private readonly IProcessSnapshot _processSnapshot;
    private readonly IRegistry _registry;
    private readonly IFileSystem _fileSystem;

    public OverlayDetector(IProcessSnapshot processSnapshot, IRegistry registry, IFileSystem fileSystem)
    {
        // Each dependency is required; a null fails at construction rather than later inside a
        // detector.
        _processSnapshot = processSnapshot ?? throw new ArgumentNullException(nameof(processSnapshot));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public IReadOnlyList<OverlayInfo> DetectAll()
    {
        // Names are compared ignoring case, so an upper-case executable name in the snapshot
        // matches the mixed-case literals below. Several instances of one process collapse into
        // one entry.
        var running = new HashSet<string>(
            _processSnapshot.Snapshot().Select(p => p.ExeName),
            StringComparer.OrdinalIgnoreCase);

        var results = new List<OverlayInfo>();

        // The order of these Add calls fixes the order callers see, and each detector contributes
        // exactly one entry, eleven in all.
        results.Add(DetectSteam(running));
        results.Add(DetectXboxGameBar(running));
        results.Add(DetectDiscord(running));
        results.Add(DetectNvidia(running));

        // Process-only entries: any one listed executable counts as running, and the enabled state
        // stays Unknown because no settings are read.
        results.Add(DetectByProcessOnly(
            "AMD Software (Adrenalin) Overlay",
            running,
            new[] { "RadeonSoftware.exe", "AMDRSServ.exe", "AMDOW.exe", "RadeonDeveloperService.exe" },
            "Open AMD Software: Adrenalin Edition > Settings (gear icon) > Preferences > Toggle off In-Game Overlay."
        ));

        results.Add(DetectByProcessOnly(
            "RivaTuner Statistics Server (RTSS)",
            running,
            new[] { "RTSS.exe", "RTSSHooksLoader.exe", "RTSSHooksLoader64.exe" },
            "Open RivaTuner Statistics Server in system tray > Set 'Show On-Screen Display' to OFF."
        ));

        results.Add(DetectByProcessOnly(
            "MSI Afterburner Overlay",
            running,
            new[] { "MSIAfterburner.exe" },
            "Open MSI Afterburner > Settings > Monitoring > Uncheck 'Show in On-Screen Display' for active properties."
        ));

        results.Add(DetectByProcessOnly(
            "Medal Overlay",
            running,
            new[] { "Medal.exe", "MedalEncoder.exe" },
            "Open Medal > Settings > Overlay > Toggle off In-Game Overlay."
        ));

        results.Add(DetectByProcessOnly(
            "Overwolf Overlay",
            running,
            new[] { "Overwolf.exe", "OverwolfLauncher.exe", "OverwolfBrowser.exe" },
            "Open Overwolf > Settings > Overlay > Disable overlay for installed games."
        ));

        results.Add(DetectByProcessOnly(
            "EA App In-Game Overlay",
            running,
            new[] { "EADesktop.exe", "EABackgroundService.exe", "Link2EA.exe" },
            "Open EA app > Top-left menu (three dashes) > Settings > Application > Turn off 'In-game overlay'."
        ));

        results.Add(DetectByProcessOnly(
            "Ubisoft Connect Overlay",
            running,
            new[] { "upc.exe", "UbisoftConnect.exe", "Uplay.exe", "UbisoftGameLauncher.exe" },
            "Open Ubisoft Connect > Settings > General > Uncheck 'Enable in-game overlay for supported games'."
        ));

        return results;
    }

    // --- Concrete Detectors ---

    private OverlayInfo DetectSteam(HashSet<string> runningExes)
    {
        // Either the client process or its overlay UI process counts as running.
        var isRunning = runningExes.Contains("steam.exe") || runningExes.Contains("gameoverlayui.exe");
        var state = OverlayEnabledState.Unknown;

        // The per-user install path is tried first. The machine-wide key under the 32-bit registry
        // view is the fallback when the user value is missing or blank.
        var steamPath = _registry.GetString("HKCU", @"Software\Valve\Steam", "SteamPath");
        if (string.IsNullOrWhiteSpace(steamPath))
        {
            steamPath = _registry.GetString("HKLM", @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        }

        if (!string.IsNullOrWhiteSpace(steamPath))
        {
            var userDataPath = Path.Combine(steamPath, "userdata");
            // Each subfolder of userdata is treated as one account. The first file that yields Yes
            // or No decides the state for the whole entry, so with several accounts the result
            // depends on directory enumeration order.
            if (_fileSystem.DirectoryExists(userDataPath))
            {
                foreach (var userDir in _fileSystem.GetDirectories(userDataPath))
                {
                    var localConfigPath = Path.Combine(userDir, "config", "localconfig.vdf");
                    if (_fileSystem.FileExists(localConfigPath))
                    {
                        // Within one account, localconfig.vdf is read before sharedconfig.vdf. An
                        // Unknown result falls through to the next file and then to the next
                        // account.
                        var stateRead = ParseSteamOverlayEnabled(_fileSystem.ReadAllText(localConfigPath));
                        if (stateRead != OverlayEnabledState.Unknown)
                        {
                            state = stateRead;
                            break;
                        }
                    }

                    var sharedConfigPath = Path.Combine(userDir, "config", "sharedconfig.vdf");
                    if (_fileSystem.FileExists(sharedConfigPath))
                    {
                        var stateRead = ParseSteamOverlayEnabled(_fileSystem.ReadAllText(sharedConfigPath));
                        if (stateRead != OverlayEnabledState.Unknown)
                        {
                            state = stateRead;
                            break;
                        }
                    }
                }
            }
        }

        return new OverlayInfo(
            "Steam Overlay",
            isRunning,
            state,
            "Open Steam > Settings > In Game > Toggle off 'Enable the Steam Overlay while in-game'."
        );
    }

    /// <summary>
    /// Takes the first key named EnableOverlay or bEnableOverlay, in any letter case, that is
    /// followed by whitespace and a 0 or 1 with or without quotes. For example, "EnableOverlay" "0"
    /// gives No and "bEnableOverlay" 1 gives Yes. Null or blank text, or no match, gives Unknown.
    /// Nesting in the file is ignored.
    /// </summary>
    public static OverlayEnabledState ParseSteamOverlayEnabled(string? vdfText)
    {
        if (string.IsNullOrWhiteSpace(vdfText)) return OverlayEnabledState.Unknown;

        var match = SteamEnableOverlayRegex.Match(vdfText);
        if (match.Success)
        {
            // The capture group can only hold "0" or "1", so anything not "1" here is "0".
            return match.Groups[1].Value == "1" ? OverlayEnabledState.Yes : OverlayEnabledState.No;
        }

        return OverlayEnabledState.Unknown;
    }

    private OverlayInfo DetectXboxGameBar(HashSet<string> runningExes)
    {
        // Any of the three Game Bar helper processes counts as running.
        var isRunning = runningExes.Contains("GameBar.exe")
            || runningExes.Contains("GameBarFTServer.exe")
            || runningExes.Contains("GameBarPresenceWriter.exe");

        var state = OverlayEnabledState.Unknown;

        // Three registry values are tried in order, and the first one present decides. A value of
        // 1 means Yes and any other number, not only 0, means No. If none exists, the state stays
        // Unknown.
        var gameDvrEnabled = _registry.GetDword("HKCU", @"System\GameConfigStore", "GameDVR_Enabled");
        if (gameDvrEnabled.HasValue)
        {
            state = gameDvrEnabled.Value == 1 ? OverlayEnabledState.Yes : OverlayEnabledState.No;
        }
        else
        {
            var gameDvrCaptureEnabled = _registry.GetDword("HKCU", @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled");
            if (gameDvrCaptureEnabled.HasValue)
            {
                state = gameDvrCaptureEnabled.Value == 1 ? OverlayEnabledState.Yes : OverlayEnabledState.No;
            }
            else
            {
                var showStartupPanel = _registry.GetDword("HKCU", @"Software\Microsoft\GameBar", "ShowStartupPanel");
                if (showStartupPanel.HasValue)
                {
                    state = showStartupPanel.Value == 1 ? OverlayEnabledState.Yes : OverlayEnabledState.No;
                }
            }
        }

        return new OverlayInfo(
            "Xbox Game Bar",
            isRunning,
            state,
            "Open Windows Settings > Gaming > Game Bar > Toggle off 'Allow your controller to open Game Bar' and disable Game Bar capture."
        );
    }

    private OverlayInfo DetectDiscord(HashSet<string> runningExes)
    {
        // Three client process names count as running, but only one settings path is checked
        // below.
        var isRunning = runningExes.Contains("Discord.exe") || runningExes.Contains("DiscordCanary.exe") || runningExes.Contains("DiscordPTB.exe");
        var state = OverlayEnabledState.Unknown;

        // The settings file is located under the roaming application-data folder from the
        // environment, not through the file-system abstraction; only its existence and contents go
        // through _fileSystem.
        var discordSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "discord", "settings.json");
        if (_fileSystem.FileExists(discordSettingsPath))
        {
            // This catch turns a failed file read into Unknown; JSON errors are already handled
            // inside the parser.
            try
            {
                state = ParseDiscordOverlayEnabled(_fileSystem.ReadAllText(discordSettingsPath));
            }
            catch
            {
                state = OverlayEnabledState.Unknown;
            }
        }

        return new OverlayInfo(
            "Discord In-Game Overlay",
            isRunning,
            state,
            "Open Discord > User Settings (gear icon) > Game Overlay > Toggle off 'Enable in-game overlay'."
        );
    }

    /// <summary>
    /// Checks four keys in a fixed order: enableOverlay, overlay.enabled, overlayEnabled, then the
    /// devtools flag. It returns the first one holding a JSON true or false. Key names match
    /// case-sensitively. A non-boolean value such as "enableOverlay": "yes" is skipped rather than
    /// read as No. Malformed JSON, a non-object root or no matching key gives Unknown.
    /// </summary>
    public static OverlayEnabledState ParseDiscordOverlayEnabled(string? jsonText)
    {
        if (string.IsNullOrWhiteSpace(jsonText)) return OverlayEnabledState.Unknown;

        try
        {
            // JsonDocument rents pooled buffers, so it is disposed on every return path, including
            // the early returns.
            using var doc = JsonDocument.Parse(jsonText);
            var root = doc.RootElement;

            if (root.TryGetProperty("enableOverlay", out var prop1))
            {
                if (prop1.ValueKind == JsonValueKind.True || prop1.ValueKind == JsonValueKind.False)
                    return prop1.GetBoolean() ? OverlayEnabledState.Yes : OverlayEnabledState.No;
            }

            // The Object check keeps TryGetProperty from being called on a non-object value, where
            // it would throw.
            if (root.TryGetProperty("overlay", out var overlayObj) && overlayObj.ValueKind == JsonValueKind.Object)
            {
                if (overlayObj.TryGetProperty("enabled", out var prop2))
                {
                    if (prop2.ValueKind == JsonValueKind.True || prop2.ValueKind == JsonValueKind.False)
                        return prop2.GetBoolean() ? OverlayEnabledState.Yes : OverlayEnabledState.No;
                }
            }

            if (root.TryGetProperty("overlayEnabled", out var prop3))
            {
                if (prop3.ValueKind == JsonValueKind.True || prop3.ValueKind == JsonValueKind.False)
                    return prop3.GetBoolean() ? OverlayEnabledState.Yes : OverlayEnabledState.No;
            }

            if (root.TryGetProperty("DANGEROUS_ENABLE_DEVTOOLS_ONLY_ENABLE_OVERLAY", out var prop4))
            {
                if (prop4.ValueKind == JsonValueKind.True || prop4.ValueKind == JsonValueKind.False)
                    return prop4.GetBoolean() ? OverlayEnabledState.Yes : OverlayEnabledState.No;
            }
        }
        catch
        {
        }

        return OverlayEnabledState.Unknown;
    }

    /// <summary>
    /// Public so callers can compare StatusNote against it to tell that the vendor's processes were
    /// seen.
    /// </summary>
    public const string NvidiaServicesNote = "NVIDIA services are running; check the overlay setting in the NVIDIA app";

    /// <summary>
    /// NVIDIA overlay cannot be read via Registry/VDF. If NVIDIA services are running, adds a note that the user
    /// should check the overlay setting in the NVIDIA app.
    /// </summary>
    public static OverlayInfo EvaluateNvidia(IReadOnlySet<string> runningExes)
    {
        // This flag only chooses which StatusNote is attached.
        var isRunning = runningExes.Contains("NVIDIA Share.exe")
                        || runningExes.Contains("NVIDIA Overlay.exe")
                        || runningExes.Contains("nvcontainer.exe");

        // IsRunning is passed as false and EnabledState as Unknown regardless of the processes
        // found.
        return new OverlayInfo(
            "NVIDIA In-Game Overlay",
            false,
            OverlayEnabledState.Unknown,
            "Open NVIDIA App / GeForce Experience > Settings > General > Toggle off In-Game Overlay (or press Alt+Z > Settings).",
            isRunning ? NvidiaServicesNote : "Check the overlay setting in the NVIDIA app"
        );
    }

    /// <summary>
    /// Adapts DetectAll's HashSet to the public IReadOnlySet entry point, which can be called
    /// without constructing a detector.
    /// </summary>
    private static OverlayInfo DetectNvidia(HashSet<string> runningExes) => EvaluateNvidia(runningExes);

    /// <summary>
    /// Running if any candidate name is in the set; an empty candidate array gives false.
    /// </summary>
    private static OverlayInfo DetectByProcessOnly(string name, HashSet<string> runningExes, string[] candidateNames, string howToTurnOff)
    {
        var isRunning = candidateNames.Any(runningExes.Contains);
        return new OverlayInfo(
            name,
            isRunning,
            OverlayEnabledState.Unknown,
            howToTurnOff
        );
    }

    /// <summary>
    /// Static and Compiled, so the pattern is built once and reused by every parser call.
    /// </summary>
    private static readonly Regex SteamEnableOverlayRegex = new Regex(
        @"""(?:EnableOverlay|bEnableOverlay)""\s+""?([01])""?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
