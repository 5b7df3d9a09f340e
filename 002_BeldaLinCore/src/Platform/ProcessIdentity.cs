namespace BeldaLin.Core.Platform;

/// <summary>
/// Tells whether a pid still names the process that was seen before: its start time, and its
/// image path where one is known. A pid reused by another process starts at another time.
/// </summary>
public static class ProcessIdentity
{
    /// <summary>A FILETIME (100 ns since 1601) as a UTC time; throws on a value out of range.</summary>
    public static DateTime FromFileTime(long fileTime) => DateTime.FromFileTimeUtc(fileTime);

    /// <summary>
    /// Same instant, whatever the Kind (Unspecified is read as UTC), to within a millisecond so
    /// that a time that went through a saved file still matches.
    /// </summary>
    public static bool SameStart(DateTime a, DateTime b)
        => Math.Abs((ToUtc(a) - ToUtc(b)).Ticks) < TimeSpan.TicksPerMillisecond;

    private static DateTime ToUtc(DateTime t)
        => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>
    /// Whether an opened handle may be acted on. Each expected fact must be read from the handle
    /// and match; an image path read from it must not be protected. With no expected path (and
    /// <paramref name="requirePath"/> false) the start time alone decides, even when the path
    /// can't be read.
    /// </summary>
    public static bool HandleVerified(
        DateTime? expectedStartUtc,
        string? expectedPath,
        bool requirePath,
        bool timesOk,
        DateTime actualStartUtc,
        bool queried,
        string actualPath,
        Func<string, bool> isProtectedPath)
    {
        bool hasPath = !string.IsNullOrWhiteSpace(expectedPath);
        if (requirePath && !hasPath) return false;
        if (expectedStartUtc is null && !hasPath) return false;

        if (expectedStartUtc is { } start && (!timesOk || !SameStart(actualStartUtc, start)))
            return false;

        if (hasPath && (!queried || !string.Equals(actualPath.Trim(), expectedPath!.Trim(), StringComparison.OrdinalIgnoreCase)))
            return false;

        return !(queried && isProtectedPath(actualPath));
    }
}
