using System;
using System.Collections.Generic;

namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Result of querying Windows power scheme state: active GUID, its display name,
/// and the full list of available plans with active flags.
/// </summary>
public record PowerQueryResult(
    String ActivePlanGuid,
    String ActivePlanName,
    IReadOnlyList<PowerPlanInfo> AvailablePlans);
