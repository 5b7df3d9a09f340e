using BeldaLin.Core.Abstractions;
using System;
using System.IO;

namespace BeldaLin.Core.Platform
{
    /// <summary>
    /// ISpecialFolders backed by the real environment's special-folder paths.
    /// </summary>
    public class RealSpecialFolders : ISpecialFolders
    {
        public string CommonApplicationData =>
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public string ProgramFiles =>
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        public string ProgramFilesX86 =>
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        public string SystemDriveRoot
        {
            get
            {
                try { return Path.GetPathRoot(Environment.SystemDirectory); }
                catch { return null; }
            }
        }
    }

    /// <summary>
    /// IStartMenuIndex backed by a real recursive scan of the two special
    /// Start Menu Programs directories (machine-wide + current user), machine-wide
    /// first; a path already listed is skipped. Any IO failure in a directory
    /// yields whatever was gathered before it.
    /// </summary>
    public class RealStartMenuIndex : IStartMenuIndex
    {
        public System.Collections.Generic.IReadOnlyList<StartMenuEntry> GetShortcuts()
        {
            var list = new System.Collections.Generic.List<StartMenuEntry>();
            // The set ignores case, matching how Windows compares paths.
            var seen = new System.Collections.Generic.HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            // The machine-wide folder is listed first, so its shortcuts come before the user's.
            foreach (var root in new[]
            {
                Environment.ExpandEnvironmentVariables(@"%ProgramData%\Microsoft\Windows\Start Menu\Programs"),
                Environment.ExpandEnvironmentVariables(@"%AppData%\Microsoft\Windows\Start Menu\Programs"),
            })
            {
                // An unset variable stays unexpanded, so the path doesn't exist and that root is
                // skipped.
                if (!Directory.Exists(root)) continue;
                try
                {
                    // GetFiles reads the whole tree before returning, so one unreadable subfolder
                    // drops every shortcut under that root, not just the ones after it.
                    foreach (
                        var path in Directory.GetFiles(root, "*.lnk", SearchOption.AllDirectories)
                    )
                    {
                        // Only exact duplicate full paths are skipped; same-named shortcuts in the
                        // two roots are both kept.
                        if (!seen.Add(path)) continue;
                        var name = Path.GetFileNameWithoutExtension(path);
                        list.Add(new StartMenuEntry(name, path));
                    }
                }
                catch
                {
                    // best-effort: whatever was gathered is what we return
                }
            }
            return list;
        }
    }
}
