/*
 * Records the last rest-priority setting and counts how many times memory was trimmed.
 */
using BeldaLin.Core.Sleep;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeHubProcessTuning : IHubProcessTuning
{
    public bool Resting { get; private set; }
    public int Trims { get; private set; }
    public void SetRestPriority(bool rest) => Resting = rest;
    public void TrimMemory() => Trims++;
}
