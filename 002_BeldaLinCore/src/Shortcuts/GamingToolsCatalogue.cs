/*
 * Declares the fixed list of gaming tools that ShortcutDetector.Detect searches for. For each
 * tool, a built-in target wins outright. Otherwise Detect tries the listed paths after expanding
 * environment variables, including an App Paths registry lookup on each path's file name. Last, it
 * takes the first Start Menu entry whose name starts with StartMenuName, ignoring case. Tools with
 * no paths are found only through the Start Menu.
 */
namespace BeldaLin.Core.Shortcuts;

/// <summary>
/// A gaming tool the Shortcuts page looks for: at its usual install paths (environment variables
/// allowed), then under a Start Menu name. A built-in target is always there.
/// </summary>
public sealed record GamingTool(string Id, string Name, string Category, IReadOnlyList<string> Paths,
    string? StartMenuName = null, string? BuiltInTarget = null);

/// <summary>
/// The gaming tools the Shortcuts page offers, in its categories.
/// </summary>
public class GamingToolsCatalogue
{
    /// <summary>
    /// Detect keeps this order when it returns found tools. Each Id is the key that
    /// ShortcutConfig's HiddenCatalogueIds and OpenWithGameMode match on, ignoring case, so
    /// renaming an id drops the user's saved hide and tick for that tool. A StartMenuName matches
    /// by prefix: "iCUE" accepts any shortcut whose name begins with it. For a missing path such as
    /// the obs64.exe one, the registry lookup is keyed on "obs64.exe".
    /// </summary>
    public IReadOnlyList<GamingTool> Tools { get; } = new GamingTool[]
    {
        new("nvidia-app", "NVIDIA App", "GPU", new[] { @"%ProgramFiles%\NVIDIA Corporation\NVIDIA App\CEF\NVIDIA App.exe" }, "NVIDIA App"),
        new("amd-software", "AMD Software: Adrenalin Edition", "GPU", new[] { @"%ProgramFiles%\AMD\CNext\CNext\RadeonSoftware.exe" }, "AMD Software"),
        new("msi-afterburner", "MSI Afterburner", "GPU", new[] { @"%ProgramFiles(x86)%\MSI Afterburner\MSIAfterburner.exe" }, "MSI Afterburner"),
        new("armoury-crate", "Armoury Crate", "Motherboard", Array.Empty<string>(), "Armoury Crate"),
        new("msi-center", "MSI Center", "Motherboard", Array.Empty<string>(), "MSI Center"),
        new("gigabyte-control-center", "GIGABYTE Control Center", "Motherboard", Array.Empty<string>(), "GIGABYTE Control Center"),
        new("corsair-icue", "Corsair iCUE", "RGB & peripherals", Array.Empty<string>(), "iCUE"),
        new("logitech-g-hub", "Logitech G HUB", "RGB & peripherals", new[] { @"%ProgramFiles%\LGHUB\lghub.exe" }, "Logitech G HUB"),
        new("razer-synapse", "Razer Synapse", "RGB & peripherals", Array.Empty<string>(), "Razer Synapse"),
        new("steelseries-gg", "SteelSeries GG", "RGB & peripherals", new[] { @"%ProgramFiles%\SteelSeries\GG\SteelSeriesGG.exe" }, "SteelSeries GG"),
        new("hwinfo", "HWiNFO", "Monitoring", new[] { @"%ProgramFiles%\HWiNFO64\HWiNFO64.exe" }, "HWiNFO"),
        new("cpu-z", "CPU-Z", "Monitoring", new[] { @"%ProgramFiles%\CPUID\CPU-Z\cpuz.exe" }, "CPU-Z"),
        new("obs-studio", "OBS Studio", "Capture", new[] { @"%ProgramFiles%\obs-studio\bin\64bit\obs64.exe" }, "OBS Studio"),
        new("nvidia-broadcast", "NVIDIA Broadcast", "Audio", Array.Empty<string>(), "NVIDIA Broadcast"),
        new("sound-settings", "Sound settings", "Audio", Array.Empty<string>(), BuiltInTarget: "ms-settings:sound"),
        new("task-manager", "Task Manager", "Windows", Array.Empty<string>(), BuiltInTarget: "taskmgr.exe"),
        new("game-mode-settings", "Game Mode settings", "Windows", Array.Empty<string>(), BuiltInTarget: "ms-settings:gaming-gamemode"),
        new("graphics-settings", "Graphics settings", "Windows", Array.Empty<string>(), BuiltInTarget: "ms-settings:display-advancedgraphics"),
    };
}
