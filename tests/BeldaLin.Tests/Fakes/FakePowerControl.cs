using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakePowerControl : IPowerControl
{
    public string? Active { get; set; }
    public string? GetActiveSchemeGuid() => Active;
    public void SetActiveScheme(string schemeGuid) => Active = schemeGuid;
}
