/*
 * Gives monotonic seconds by dividing the Stopwatch timestamp by its ticks per second.
 */
using System.Diagnostics;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta.Platform
{
    public sealed class RealMonotonicClock : IMonotonicClock
    {
        public double Seconds => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    }
}
