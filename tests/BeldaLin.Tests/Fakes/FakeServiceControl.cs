/*
 * Stop reports whether the name was running. Start fails for a name in FailStart or one already
 * running. Both lock Running, the same lock FakeServiceQuery takes.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Services by name: which run, and which refuse to start.</summary>
public sealed class FakeServiceControl : IServiceControl
{
    public HashSet<string> Running { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> FailStart { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool Stop(string name, TimeSpan timeout)
    {
        lock (Running) return Running.Remove(name);
    }

    public bool Start(string name, TimeSpan timeout)
    {
        lock (Running) return !FailStart.Contains(name) && Running.Add(name);
    }
}
