using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Startup;

/// <summary>
/// A single startup entry shown in the Startup Manager.
/// </summary>
public record StartupItem(
    string Id,
    string Name,
    string Command,
    string? FilePath,
    StartupSourceKind Kind,
    string LocationName,
    bool IsEnabled,
    bool IsProtected,
    string? ProtectionReason,
    bool CanToggle,
    StartupImpact Impact,
    string? ImpactDetail,
    string? StartupApprovedHive,
    string? StartupApprovedKey,
    string? StartupApprovedValueName);
