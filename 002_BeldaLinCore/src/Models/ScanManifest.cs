/*
 * Immutable records that nest into a scan report: audit metadata, CPU topology with its background
 * cage, and power plans; they only hold data and check nothing.
 */
using System;
using System.Collections.Generic;

namespace BeldaLin.Core.Models;

public record ScanMetadata(
    DateTimeOffset AuditTimestamp,
    string MachineArchitecture,
    string TargetOS
);

/// <summary>
/// The processor list and both bitmask forms are stored as given; nothing here derives one from
/// another.
/// </summary>
public record BackgroundCageSection(
    IReadOnlyList<int> TargetLogicalProcessors,
    string BitmaskHex,
    ulong BitmaskDecimal,
    bool Enabled,
    string Note
);

public record CpuTopologySection(
    string ProcessorName,
    string Architecture,
    int PhysicalCores,
    int LogicalProcessors,
    BackgroundCageSection BackgroundCage
);

public record PowerPlanSectionItem(
    string Guid,
    string Name,
    bool IsActive
);

public record PowerPlansSection(
    string ActivePlanGuid,
    string ActivePlanName,
    IReadOnlyList<PowerPlanSectionItem> AvailablePlans
);
