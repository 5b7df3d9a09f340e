namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Raw observation of a single startup-persistence entry, captured before filtering.
/// IsReadOnly marks entries that are not user-actionable.
/// </summary>
public record RawStartupItem(string Name, string Command, StartupSourceKind Kind, string FilePath,
    string? StartupApprovedHive, string? StartupApprovedKey, string? StartupApprovedValueName,
    bool IsReadOnly);
