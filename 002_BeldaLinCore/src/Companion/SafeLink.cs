using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion;

/// <summary>
/// Validates links from remote data before handing them to the shell.
/// </summary>
public static class SafeLink
{
    public static bool IsSafeHttpUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var trimmed = url.Trim();
        // Quotes and control characters are rejected before parsing, since the URL is passed to
        // the shell, where they could break argument quoting.
        if (trimmed.Any(c => char.IsControl(c) || c == '"' || c == '\''))
        {
            return false;
        }

        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Re-checked after parsing because the prefix test alone does not prove Uri parsed it as
        // http or https.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        if (uri.IsUnc || uri.IsFile)
        {
            return false;
        }

        return true;
    }

    /// <summary>Opens a URL with the platform shell. Returns false if the URL is not safe.</summary>
    public static bool TryOpen(string? url, IProcessStarter starter)
    {
        ArgumentNullException.ThrowIfNull(starter);
        if (!IsSafeHttpUrl(url))
        {
            return false;
        }

        try
        {
            // Trimmed again to match exactly the string that was validated.
            starter.Start(url!.Trim());
            return true;
        }
        catch
        {
            return false;
        }
    }
}
