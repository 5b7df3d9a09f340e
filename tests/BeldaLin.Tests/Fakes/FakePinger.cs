using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Answers each echo with <see cref="Reply"/>; the hosts asked are kept.</summary>
public sealed class FakePinger : IPinger
{
    public Func<string, PingResult> Reply { get; set; } = _ => new PingResult(true, 10);
    public List<string> Hosts { get; } = new();
    public Task<PingResult> PingAsync(string host, int timeoutMs, CancellationToken cancellationToken)
    {
        lock (Hosts) Hosts.Add(host);
        return Task.FromResult(Reply(host));
    }
}
