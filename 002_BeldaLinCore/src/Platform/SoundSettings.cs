using System;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// Opens Windows' own sound settings dialog (<c>mmsys.cpl</c>, reached through
/// <c>control.exe</c>).
/// </summary>
public static class SoundSettings
{
    /// <summary>The Control Panel host.</summary>
    public const string Executable = "control.exe";

    /// <summary>The sound dialog's applet name.</summary>
    public const string Arguments = "mmsys.cpl";

    /// <summary>
    /// Opens the sound dialog through the shell launcher.
    /// </summary>
    /// <returns><c>null</c> on success, otherwise a short user-visible message.</returns>
    public static string? TryOpen(IShellLauncher launcher)
    {
        try
        {
            // Every failure from the launcher, of any type, becomes the message below rather than
            // an exception.
            launcher.Open(Executable, Arguments);
            return null;
        }
        catch (Exception)
        {
            // This text goes straight to the user, so it stays short and non-technical.
            return "Could not open Windows sound settings";
        }
    }
}
