using System;

namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Windows power-management GUID, human-readable name, and active flag for a power plan.
/// </summary>
public record PowerPlanInfo(String Guid, String Name, Boolean IsActive);
