using System;

namespace BeldaLin.Core.Beta;

/// <summary>
/// Mutable struct copied by value into the ring buffer, so Snapshot returns independent copies.
/// </summary>
public struct TelemetrySample
{
    public long UtcTicks;
    public float MaxCoreCpu;
    public float ContextSwitchesPerSec;
    public float DiskBusyPercent;
    public float DiskQueue;
    public float PagesPerSec;
    /// <summary>
    /// -1 is also stored before the first probe finishes.
    /// </summary>
    public float PingMs;        // < 0 when the last probe was lost
    public float JitterMs;
    /// <summary>
    /// True after a failed or erroring probe until the next success.
    /// </summary>
    public bool PingLost;
    public float FrameMs;       // max frame time since the previous sample; 0 when unknown
    public string? TopProcess;
    public float TopProcessCpu;
    public string? TopPager;
    public float TopPagerFaultsPerSec;

    public readonly DateTime UtcTime => new(UtcTicks, DateTimeKind.Utc);
}
