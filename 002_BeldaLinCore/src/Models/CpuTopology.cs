/*
 * Immutable records describing a processor: its cores, each listing its logical processor numbers
 * and efficiency flag, plus L3 cache groups sized in bytes.
 */
namespace BeldaLin.Core.Models;

public record CpuTopology(
    string ProcessorName,
    string Vendor,
    int PhysicalCores,
    int LogicalProcessors,
    IReadOnlyList<CoreInfo> Cores,
    IReadOnlyList<CacheGroup> L3Groups);

public record CoreInfo(
    int CoreIndex,
    IReadOnlyList<int> LogicalProcessors,
    bool IsEfficiencyCore,
    int L3GroupIndex);

public record CacheGroup(
    int Index,
    IReadOnlyList<int> LogicalProcessors,
    long SizeBytes);
