/*
 * Start only records each path in order, so tests can check what would be launched.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeProcessStarter : IProcessStarter
{
    public List<string> Started { get; } = new();
    public void Start(string path) => Started.Add(path);
}
