using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Records each launch; nothing can be started, as on a PC without the tool.</summary>
public sealed class FakeProcessLauncher : IProcessLauncher
{
    public List<(string File, string Arguments)> Launched { get; } = new();

    public IProcessHandle Start(string fileName, string arguments)
    {
        Launched.Add((fileName, arguments));
        throw new FileNotFoundException(fileName);
    }
}
