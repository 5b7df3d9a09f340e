using System.Runtime.Versioning;
using System.Xml.Linq;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IStartupSource over the Run and RunOnce keys (with the 32-bit WOW6432Node ones), the user and
/// common Startup folders, and the logon tasks under %windir%\System32\Tasks. Run entries and
/// Startup-folder files point at their StartupApproved values; RunOnce entries and tasks are
/// listed only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealStartupSource : IStartupSource
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnce = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnce32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    private readonly IRegistry _registry;
    private readonly IFileSystem _fileSystem;

    public RealStartupSource(IRegistry registry, IFileSystem fileSystem)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public IReadOnlyList<RawStartupItem> GetStartupItems()
    {
        var items = new List<RawStartupItem>();
        AddRunKey(items, "HKCU", Run, StartupSourceKind.HkcuRun, Approved + "Run");
        AddRunKey(items, "HKCU", RunOnce, StartupSourceKind.HkcuRunOnce, null);
        AddRunKey(items, "HKLM", Run, StartupSourceKind.HklmRun, Approved + "Run");
        AddRunKey(items, "HKLM", RunOnce, StartupSourceKind.HklmRunOnce, null);
        AddRunKey(items, "HKLM", Run32, StartupSourceKind.HklmRun32, Approved + "Run32");
        AddRunKey(items, "HKLM", RunOnce32, StartupSourceKind.HklmRunOnce32, null);
        AddFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "HKCU", StartupSourceKind.UserStartupFolder);
        AddFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "HKLM", StartupSourceKind.CommonStartupFolder);
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (system.Length > 0) AddLogonTasks(items, Path.Combine(system, "Tasks"));
        return items;
    }

    public byte[]? GetStartupApprovedBytes(string hive, string key, string valueName) => _registry.GetBinary(hive, key, valueName);

    public void SetStartupApprovedBytes(string hive, string key, string valueName, byte[] value) => _registry.SetBinary(hive, key, valueName, value);

    public void DeleteStartupApprovedValue(string hive, string key, string valueName) => _registry.DeleteValue(hive, key, valueName);

    public long? GetFileSize(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return file.Exists ? file.Length : null;
        }
        catch { return null; }
    }

    /// <summary>A RunOnce key has no StartupApproved values, so its entries come read-only.</summary>
    private void AddRunKey(List<RawStartupItem> items, string hive, string key, StartupSourceKind kind, string? approvedKey)
    {
        foreach (var name in _registry.GetValueNames(hive, key))
        {
            string? command = _registry.GetString(hive, key, name);
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(command)) continue;
            items.Add(new RawStartupItem(name, command, kind, ExePath(command),
                approvedKey == null ? null : hive, approvedKey, approvedKey == null ? null : name, approvedKey == null));
        }
    }

    /// <summary>Each file in a Startup folder is one item; its StartupApproved value is named after the file.</summary>
    private void AddFolder(List<RawStartupItem> items, string folder, string hive, StartupSourceKind kind)
    {
        if (string.IsNullOrEmpty(folder) || !_fileSystem.DirectoryExists(folder)) return;
        foreach (var file in _fileSystem.GetFiles(folder, "*"))
        {
            string name = Path.GetFileName(file);
            if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            items.Add(new RawStartupItem(name, file, kind, file, hive, Approved + "StartupFolder", name, false));
        }
    }

    /// <summary>
    /// Enabled tasks with an enabled logon trigger and a program to run, read from the task XML
    /// files; a folder or file that can't be read is passed over.
    /// </summary>
    private void AddLogonTasks(List<RawStartupItem> items, string folder)
    {
        try
        {
            if (!_fileSystem.DirectoryExists(folder)) return;
            foreach (var file in _fileSystem.GetFiles(folder, "*"))
            {
                try
                {
                    var root = XDocument.Parse(_fileSystem.ReadAllText(file)).Root!;
                    XNamespace ns = root.Name.Namespace;
                    bool Off(XElement? e) => string.Equals(e?.Element(ns + "Enabled")?.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
                    var exec = root.Element(ns + "Actions")?.Element(ns + "Exec");
                    string program = exec?.Element(ns + "Command")?.Value.Trim() ?? "";
                    bool atLogon = root.Element(ns + "Triggers")?.Elements(ns + "LogonTrigger").Any(t => !Off(t)) == true;
                    if (!atLogon || program.Length == 0 || Off(root.Element(ns + "Settings"))) continue;
                    string command = (program + " " + exec!.Element(ns + "Arguments")?.Value).Trim();
                    items.Add(new RawStartupItem(Path.GetFileName(file), command, StartupSourceKind.ScheduledTaskLogon,
                        ExePath(program), null, null, null, true));
                }
                catch { /* not a readable task file */ }
            }
            foreach (var sub in _fileSystem.GetDirectories(folder)) AddLogonTasks(items, sub);
        }
        catch { /* folder not readable */ }
    }

    /// <summary>The program part of a command line, with environment variables expanded.</summary>
    private static string ExePath(string command) =>
        Environment.ExpandEnvironmentVariables(ProtectionPolicy.ExtractPath(command));
}
