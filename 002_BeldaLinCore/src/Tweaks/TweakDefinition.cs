namespace BeldaLin.Core.Tweaks;

/// <summary>
/// A known placebo or harmful registry tweak and the Windows default that replaces it.
/// </summary>
public sealed class TweakDefinition
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// How TweakUndo backs it up and resets it: "InterfacesDword" (a value on every network
    /// adapter, absent by default), "RegistryDword" (one value) or "MmcssTasksGames" (the MMCSS
    /// Games task values).
    /// </summary>
    public string Kind { get; init; } = string.Empty;
    public string? Hive { get; init; }
    public string? SubKey { get; init; }
    public string? ValueName { get; init; }
    /// <summary>The value Windows ships; null when Windows ships no value at all.</summary>
    public int? ExpectedDefaultDword { get; init; }
    /// <summary>Whether a present value counts as the tweak; null: any value but the default.</summary>
    public Func<int, bool>? IsTweakedValue { get; init; }
    public string Location { get; init; } = string.Empty;
    public string WindowsDefault { get; init; } = string.Empty;
    public string WhyPlacebo { get; init; } = string.Empty;
    /// <summary>"Placebo" or "Harmful".</summary>
    public string? Verdict { get; init; }
    public string? Source { get; init; }
    public string SourceUrl { get; init; } = string.Empty;
}

/// <summary>
/// One tweak as found on this PC. CanUndo: its default can be put back; HasBackup: an earlier
/// value is saved for Put Back.
/// </summary>
public sealed record TweakStatus(TweakDefinition Definition, bool IsDetected, string CurrentValueDescription, bool CanUndo, bool HasBackup);
