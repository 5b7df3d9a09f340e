using BeldaLin.Core.Abstractions;
using System.Diagnostics;

namespace BeldaLin.Core.Platform
{
    /// <summary>
    /// Production shell-launcher backed by System.Diagnostics.Process.Start
    /// with UseShellExecute = true. Starts the file via its shell handler,
    /// deliberately not waiting for the child to exit.
    /// </summary>
    public sealed class RealShellLauncher : IShellLauncher
    {
        // Disposing the Process object does not kill the launched process — it
        // only releases the local handle; the child keeps running, detached.
        public void Open(string fileName, string arguments)
        {
            // UseShellExecute lets a document or URL open with its registered handler, not only
            // executables.
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true,
            };
            using (Process.Start(startInfo)) { }
        }
    }
}
