using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Answers every ping with <see cref="Result"/>; nothing leaves the machine.</summary>
public sealed class FakePinger : IPinger
{
    public PingResult Result { get; set; } = new(true, 20);
    public Task<PingResult> PingAsync(string host, int timeoutMs, CancellationToken cancellationToken) =>
        Task.FromResult(Result);
}
