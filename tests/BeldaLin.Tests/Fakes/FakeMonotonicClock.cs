/*
 * A seconds reading that only changes when the test sets it.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeMonotonicClock : IMonotonicClock
{
    public double Seconds { get; set; }
}
