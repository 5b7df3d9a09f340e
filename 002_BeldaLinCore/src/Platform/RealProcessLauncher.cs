/*
 * Starts an external process only when the file name's last segment begins with "PresentMon"
 * (ignoring case), with no shell and no console window, and wraps the started Process in a handle.
 * Start validates through BuildPresentMonStartInfo, so any other name throws ArgumentException
 * before anything runs. The handle members swallow exceptions: HasExited and WaitForExit report
 * true on failure, Kill does nothing on failure, and Dispose runs once.
 */
using System;
using System.Diagnostics;
using System.IO;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// Starts the built-in capture tool (PresentMon) without a shell, without a console window and
/// without window activation.
/// </summary>
public sealed class RealProcessLauncher : IProcessLauncher
{
    /// <summary>
    /// Only the final path segment is checked, so "C:\PresentMon\other.exe" is rejected while
    /// "C:\tools\PresentMon-x64.exe" passes.
    /// </summary>
    public static bool IsPresentMon(string? fileName)
        => !string.IsNullOrWhiteSpace(fileName)
           && Path.GetFileName(fileName).StartsWith("PresentMon", StringComparison.OrdinalIgnoreCase);

    /// <summary>The exact, validated start contract used by the capture path. Exposed for tests.</summary>
    public static ProcessStartInfo BuildPresentMonStartInfo(string? fileName, string arguments)
    {
        if (!IsPresentMon(fileName))
            throw new ArgumentException("Only the PresentMon capture tool can be started here.", nameof(fileName));

        return new ProcessStartInfo
        {
            FileName = fileName!,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
    }

    public IProcessHandle Start(string fileName, string arguments)
    {
        var psi = BuildPresentMonStartInfo(fileName, arguments);
        // A null result from Process.Start becomes an exception, so callers always get a live
        // handle or a throw.
        var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start process: " + fileName);
        return new RealProcessHandle(proc);
    }

    private sealed class RealProcessHandle : IProcessHandle
    {
        private readonly Process _process;
        private bool _disposed;

        public RealProcessHandle(Process process) => _process = process;

        public int Id => _process.Id;
        public bool HasExited
        {
            get
            {
                // A process whose state cannot be read counts as exited.
                try { return _process.HasExited; }
                catch { return true; }
            }
        }

        public bool WaitForExit(TimeSpan timeout)
        {
            // An exception while waiting is likewise reported as exited.
            try { return _process.WaitForExit((int)timeout.TotalMilliseconds); }
            catch { return true; }
        }

        public void Kill()
        {
            // Kill goes through HasExited, so a process whose state cannot be read is not killed.
            try { if (!HasExited) _process.Kill(); }
            catch { }
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless.
            if (_disposed) return;
            _disposed = true;
            try { _process.Dispose(); } catch { }
        }
    }
}
