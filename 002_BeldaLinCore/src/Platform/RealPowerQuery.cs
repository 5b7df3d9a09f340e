using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IPowerQuery over powrprof: every power plan with its name, and which one is active.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealPowerQuery : IPowerQuery
{
    /// <summary>With no active plan, its GUID and name are empty and no plan is flagged.</summary>
    public PowerQueryResult GetPlans()
    {
        var active = PowerSchemes.ActiveGuid();
        var plans = PowerSchemes.List()
            .Select(g => new PowerPlanInfo(g, PowerSchemes.FriendlyName(g),
                string.Equals(g, active, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        return new PowerQueryResult(active ?? string.Empty,
            active == null ? string.Empty : PowerSchemes.FriendlyName(active), plans);
    }
}
