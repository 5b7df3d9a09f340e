using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>The power plans the test sets; by default none.</summary>
public sealed class FakePowerQuery : IPowerQuery
{
    public PowerQueryResult Plans { get; set; } = new("", "", Array.Empty<PowerPlanInfo>());
    public PowerQueryResult GetPlans() => Plans;
}
