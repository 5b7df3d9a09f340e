using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakePowerSettings : IPowerSettings
{
    public string? Active { get; set; }
    public string? GetActiveScheme() => Active;
    public void SetActive(string schemeGuid) => Active = schemeGuid;
}
