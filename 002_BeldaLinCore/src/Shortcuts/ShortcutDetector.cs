using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Shortcuts;

/// <summary>
/// Finds which catalogue tools are on this PC and what to open for each.
/// </summary>
public class ShortcutDetector
{
    private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";

    private readonly IFileSystem _fileSystem;
    private readonly IRegistry _registry;
    private readonly IStartMenuIndex _startMenu;

    public ShortcutDetector(IFileSystem fileSystem, IRegistry registry, IStartMenuIndex startMenu)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _startMenu = startMenu ?? throw new ArgumentNullException(nameof(startMenu));
    }

    /// <summary>
    /// One item per tool found: its built-in target, else its program at a usual path or where
    /// the App Paths key says, else its Start Menu shortcut.
    /// </summary>
    public List<ShortcutItem> Detect(IEnumerable<GamingTool> tools)
    {
        var startMenu = _startMenu.GetShortcuts();
        var found = new List<ShortcutItem>();
        foreach (var tool in tools)
        {
            string? target = tool.BuiltInTarget ?? FindProgram(tool)
                ?? startMenu.FirstOrDefault(e => tool.StartMenuName != null
                                                 && e.Name.StartsWith(tool.StartMenuName, StringComparison.OrdinalIgnoreCase))?.Path;
            if (target != null)
                found.Add(new ShortcutItem { Id = tool.Id, Name = tool.Name, Category = tool.Category, Target = target });
        }
        return found;
    }

    private string? FindProgram(GamingTool tool)
    {
        foreach (var path in tool.Paths)
        {
            string full = Environment.ExpandEnvironmentVariables(path);
            if (_fileSystem.FileExists(full)) return full;
            string? registered = _registry.GetString("HKLM", AppPaths + full[(full.LastIndexOf('\\') + 1)..])?.Trim('"');
            if (!string.IsNullOrEmpty(registered) && _fileSystem.FileExists(registered)) return registered;
        }
        return null;
    }
}
