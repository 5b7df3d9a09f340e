using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// Reads and changes the signed-in-user startup task through an <see cref="IStartupTask"/>.
/// <para>
/// The allow-list lives here, so the rule that the app only starts itself from its
/// Program Files install holds through the Settings page too.
/// </para>
/// </summary>
public class StartupSetting
{
    private readonly IStartupTask _task;
    private readonly string _exePath;
    private readonly string? _programFiles;
    private readonly string? _installPath;

    public StartupSetting(IStartupTask task, string exePath, string? programFiles, string? installPath)
    {
        _installPath = installPath;
        _task = task;
        _exePath = exePath;
        _programFiles = programFiles;
    }

    /// <summary>True when <paramref name="path"/> is inside <paramref name="folder"/>.</summary>
    /// <remarks>Used to refuse anything that is not in the Program Files install.</remarks>
    public static bool IsUnder(string? path, string? folder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder)) return false;
            // Both sides are made full paths first, so "..", relative parts and mixed separators
            // cannot step outside the folder.
            string full = System.IO.Path.GetFullPath(path);
            // The trailing separator stops a sibling like "C:\Program FilesX" from matching
            // "C:\Program Files".
            string dir = System.IO.Path.GetFullPath(folder).TrimEnd('\\', '/')
                         + System.IO.Path.DirectorySeparatorChar;
            return full.StartsWith(dir, System.StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Can BeldaLin start itself? Only from Program Files, never from AppData.</summary>
    private bool Allowed =>
        IsUnder(_exePath, _programFiles) && Same(System.IO.Path.GetDirectoryName(_exePath), _installPath);

    private static bool Same(string? a, string? b)
    {
        try
        {
            // Trailing separators are trimmed so "C:\App\" and "C:\App" compare equal; any bad
            // path makes them unequal.
            return a != null && b != null &&
                   string.Equals(System.IO.Path.GetFullPath(a).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                                 System.IO.Path.GetFullPath(b).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                                 System.StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Shown when the app does not run from its Program Files install.</summary>
    public const string NotInstalledMessage =
        "Install AldaBex Hub with the installer to use this. (It only starts from Program Files, so other apps can't swap it.)";

    /// <summary>A task exists, but it points at another file or folder.</summary>
    public const string OldLocationMessage =
        "Start-up task points to an old location. Turn this on again to fix it.";

    /// <summary>Shown after the startup task was removed.</summary>
    private const string OffMessage = "AldaBex Hub won't start when you sign in.";

    /// <summary>
    /// The switch can only be one of two things. Any error, including one raised by the
    /// task itself, is reported as off, not as a crash.
    /// </summary>
    public (bool Readable, string Message) Read()
    {
        try
        {
            string? command = _task.GetCommand();
            // No task at all reads as off with no message.
            if (command == null) return (false, "");
            // A task counts as on only if this copy is installed and the task's command is exactly
            // this exe; any other target reports the old-location message.
            return Allowed && Same(command, _exePath)
                ? (true, "")
                : (false, OldLocationMessage);
        }
        catch { return (false, ""); }
    }

    public (bool Ok, string Message) Set(bool on)
    {
        try
        {
            if (on)
            {
                // Enabling is refused outside the install, so a copy run from elsewhere can never
                // register itself.
                if (!Allowed) return (false, NotInstalledMessage);
                return _task.Enable(_exePath)
                    ? (true, "AldaBex Hub will start when you sign in.")
                    : (false, "Couldn't create the startup task.");
            }
            // The returned bool is the new switch state, not success: a removal leaves it off, and
            // a failed removal leaves it on.
            return _task.Disable()
                ? (false, OffMessage)
                : (true, "Couldn't remove the startup task.");
        }
        catch
        {
            // After an exception the switch shows whatever is really there now, read afresh.
            return (Read().Readable, "Couldn't change the startup task.");
        }
    }
}
