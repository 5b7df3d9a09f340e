/*
 * Turns a ProtectionPolicy into the name-and-pid exclusion predicate used when sampling top
 * processes.
 */
using System;
using BeldaLin.Core.Models;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Beta;

public static class TelemetryExclusions
{
    /// <summary>Wrap the authoritative <see cref="ProtectionPolicy"/> as an exclusion predicate.</summary>
    public static Func<string, int, bool> FromPolicy(ProtectionPolicy policy) =>
        (name, pid) =>
        {
            // Adds ".exe" when missing, compared case-insensitively: "game" becomes "game.exe",
            // while "Game.EXE" stays as it is.
            var exe = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
            // Only the pid and executable name are filled; every other field is zero or null.
            var proc = new RunningProcess(pid, 0, exe, null, null, 0, 0, 0, null, null);
            return policy.IsProtected(proc, out _);
        };
}
