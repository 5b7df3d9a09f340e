using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion;

/// <summary>
/// Shared validated opener for gaming-launcher deep links. Validates
/// against <see cref="LaunchLinks.IsAllowedLaunchUri"/> /
/// <see cref="LaunchLinks.IsAllowedLauncherLink"/>, then hands the URI to
/// <see cref="IProcessStarter.Start(string)"/>, so every launch initiator
/// shares one validation surface and one exception-handling shape.
/// </summary>
/// <remarks>
/// Any exception raised when the URI parses but no handler is registered
/// is swallowed and reported as <c>false</c>, so the dispatch path never
/// crashes on an unsupported scheme.
/// </remarks>
public static class LauncherLinkOpener
{
    /// <summary>
    /// Validates <paramref name="uri"/> against the launcher and settings
    /// allowlists (so a malformed value never reaches
    /// <see cref="IProcessStarter.Start(string)"/>) then opens it. Returns
    /// <c>false</c> on null/empty/disallowed input or on any exception
    /// raised by the opener.
    /// </summary>
    public static bool TryOpen(string? uri, IProcessStarter starter)
    {
        ArgumentNullException.ThrowIfNull(starter);
        if (string.IsNullOrEmpty(uri))
        {
            return false;
        }
        // A URI is accepted if either allowlist matches it, so settings links and game links share
        // this one entry point.
        if (!LaunchLinks.IsAllowedLaunchUri(uri) && !LaunchLinks.IsAllowedLauncherLink(uri))
        {
            return false;
        }
        // Start is reached only with an allowlisted string, so whatever Start throws here is
        // reported as false instead of propagating.
        try
        {
            starter.Start(uri);
            return true;
        }
        catch
        {
            // Silent no-op on unrouteable schemes: the URI parses but no
            // handler is registered on this Windows install.
            return false;
        }
    }

    /// <summary>
    /// Convenience overload: look up the launcher's known
    /// <see cref="LauncherInfo.OpenUri"/> by short id (e.g.
    /// <c>"steam"</c>, <c>"epic"</c>) and route through
    /// <see cref="TryOpen"/>.
    /// </summary>
    public static bool TryOpenLauncher(string? launcher, IProcessStarter starter)
    {
        ArgumentNullException.ThrowIfNull(starter);
        var info = LaunchLinks.GetLauncherInfo(launcher);
        // An unknown id or an entry with no OpenUri returns false without calling the starter.
        if (info is null || string.IsNullOrEmpty(info.OpenUri))
        {
            return false;
        }
        return TryOpen(info.OpenUri, starter);
    }
}
