using BeldaLin.Core.Abstractions;
using System;
using System.Diagnostics;
using System.IO;

namespace BeldaLin.Core.Platform
{
    /// <summary>
    /// IProcessStarter backed by the real OS process-start call. Opens a
    /// path with its default handler by launching explorer.exe as a
    /// standalone process with the path as its quoted argument.
    /// </summary>
    public class RealProcessStarter : IProcessStarter
    {
        /// <summary>
        /// Returns silently on a rejected path, so callers can't tell it was refused.
        /// </summary>
        public void Start(string path)
        {
            // Refuse an empty path and any embedded quote that could break out of
            // the quoted-argument shape below.
            if (string.IsNullOrWhiteSpace(path) || path.Contains('"'))
                return;

            // The path is quoted so a path containing a space stays one argument.
            Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + path + "\"");
        }
    }
}
