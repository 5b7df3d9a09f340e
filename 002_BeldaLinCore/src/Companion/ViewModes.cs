/*
 * Maps view-mode strings, compared case-insensitively, to one of three lowercase constants.
 */
using System;

namespace BeldaLin.Core.Companion;

public static class ViewModes
{
    public const string Grid = "grid";
    public const string List = "list";
    public const string Compact = "compact";

    public static string Normalize(string value, string fallback)
    {
        if (string.Equals(value, Grid, StringComparison.OrdinalIgnoreCase)) return Grid;
        if (string.Equals(value, List, StringComparison.OrdinalIgnoreCase)) return List;
        if (string.Equals(value, Compact, StringComparison.OrdinalIgnoreCase)) return Compact;
        // Null or unknown input returns fallback as given; fallback itself is not normalized.
        return fallback;
    }
}
