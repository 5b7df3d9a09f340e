using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>The installed services; whether each runs comes from a FakeServiceControl.</summary>
public sealed class FakeServiceQuery(FakeServiceControl control) : IServiceQuery
{
    public List<string> Installed { get; } = new();

    public IReadOnlyList<ServiceInfo> List()
    {
        lock (control.Running)
            return Installed.Select(n => new ServiceInfo(n, n, control.Running.Contains(n), "Automatic")).ToList();
    }
}
