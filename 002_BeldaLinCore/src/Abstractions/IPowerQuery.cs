namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The power plans and which one is active.
/// </summary>
public interface IPowerQuery
{
    PowerQueryResult GetPlans();
}
