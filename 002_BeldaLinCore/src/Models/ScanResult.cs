using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BeldaLin.Core.Models;

/// <summary>
/// A program worth looking at: a user-facing app, a game, a script host,
/// anything that is not a core OS service.
/// </summary>
public record ProgramItem(
    string DisplayName,
    string FullPath,
    string Publisher,
    int ProcessCount,
    IReadOnlyList<int> Pids,
    double RamFootprintMB,
    int ThreadCount,
    double CpuPercent,
    bool IsMicrosoft,
    bool IsSystem,
    bool IsProtected,
    string ProtectedReason,
    bool IsLocked,
    string SuggestedBucket,
    string Warning,
    bool CageEligible,
    string? CatalogReason = null,
    bool AutoTick = false
)
{
    // Aliases: a few call sites speak plain field names, the rest speak the
    // record's properties. One data source, both spellings.
    [JsonIgnore] public string Name => DisplayName;
    /// <summary>
    /// Returns the display name, not an executable file name, so it may hold spaces or an
    /// extension-free label.
    /// </summary>
    [JsonIgnore] public string ProcessName => DisplayName;
    [JsonIgnore] public string Path => FullPath;
    [JsonIgnore] public string ExecutablePath => FullPath;
    [JsonIgnore] public string CompanyName => Publisher;
    [JsonIgnore] public int Instances => ProcessCount;
    [JsonIgnore] public double MemoryMB => RamFootprintMB;
    [JsonIgnore] public int Threads => ThreadCount;
    [JsonIgnore] public string WarningText => Warning;
    /// <summary>
    /// Falls back from catalog reason to protected reason to warning, so the catalog text wins
    /// whenever it is set; the null checks on the last two only matter if a caller passes null
    /// despite the non-nullable types.
    /// </summary>
    [JsonIgnore] public string Reason => CatalogReason ?? ProtectedReason ?? Warning ?? string.Empty;
    /// <summary>
    /// A null bucket reads as "Ignore", so consumers never see null here.
    /// </summary>
    [JsonIgnore] public string Bucket => SuggestedBucket ?? "Ignore";
}

/// <summary>The full result of one scan.</summary>
public record ScanResult(
    ScanMetadata Metadata,
    CpuTopologySection CpuTopology,
    PowerPlansSection PowerPlans,
    IReadOnlyList<ProgramItem> Programs,
    IReadOnlyList<ProcessItem> KillList,
    IReadOnlyList<ProcessItem> AffinityCageList,
    IReadOnlyList<ProcessItem> SuspendList,
    IReadOnlyList<ProtectedProcessItem> ProtectedList,
    IReadOnlyList<ServiceStopItem> ServiceStopList,
    IReadOnlyList<HealthCheck> SystemTweaks
)
{
    // Aliases for the program list.
    [JsonIgnore] public IReadOnlyList<ProgramItem> RunningPrograms => Programs;
    /// <summary>
    /// All three aliases return the same list instance, so filtering one filters none of the
    /// others.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<ProgramItem> UnifiedList => Programs;
    [JsonIgnore] public IReadOnlyList<ProgramItem> AllPrograms => Programs;
}
