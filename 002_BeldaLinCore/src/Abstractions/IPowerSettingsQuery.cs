namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Reads the active power plan and its setting values for the health checks. Setting GUIDs are
/// those powercfg shows (subgroup, then setting).
/// </summary>
public interface IPowerSettingsQuery
{
    /// <summary>The active plan, or null when Windows reports none.</summary>
    PowerPlanInfo? GetActivePlan();
    /// <summary>A setting's value in the active plan, on mains (ac) or battery; null when the plan lacks it.</summary>
    uint? ReadValue(string subgroupGuid, string settingGuid, bool ac);
}
