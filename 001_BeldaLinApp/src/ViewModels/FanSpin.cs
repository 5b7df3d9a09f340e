namespace BeldaLin.App.ViewModels;

using System;
/// <summary>
/// Each fan's nameplate spin rate, driven by the source it reads.
/// </summary>
public static class FanSpin
{
    /// <summary>
    /// Spin rate at zero load; an unknown load also spins at this rate.
    /// </summary>
    public const double MinDegPerSecond = 45;
    /// <summary>
    /// Spin rate at full load; loads above 100 are clamped so no fan ever spins faster than this.
    /// </summary>
    public const double MaxDegPerSecond = 420;

    /// <summary>
    /// A fixed, readable spin rate.
    /// </summary>
    public const double SteadyDegPerSecond = 160;

    /// <summary>
    /// Maps a 0-100 load to a deg/s in [Min, Max]. A missing or NaN load
    /// gives the minimum rate.
    /// </summary>
    public static double SpeedFromLoad(double? loadPercent)
    {
        // NaN is matched by the pattern here because it would otherwise pass through Clamp
        // unchanged and poison the result.
        double load = loadPercent is null or double.NaN ? 0 : Math.Clamp(loadPercent.Value, 0, 100);
        // Linear map, e.g. a load of 50 gives 45 + 375 * 0.5 = 232.5 deg/s.
        return MinDegPerSecond + (MaxDegPerSecond - MinDegPerSecond) * (load / 100);
    }

    /// <summary>
    /// Which source's load drives this fan. Fans named "Right..." or "Rear..."
    /// follow the CPU; every other fan follows the busier of CPU and GPU.
    /// </summary>
    public static FanDriver DriverFor(string fanName) =>
        fanName.StartsWith("Right", StringComparison.Ordinal)
        || fanName.StartsWith("Rear", StringComparison.Ordinal)
            ? FanDriver.Cpu
            : FanDriver.CpuOrGpu;

    /// <summary>
    /// Combines the fan's driver with the two loads into one spin rate; a missing GPU load never
    /// slows a CPU-or-GPU fan below its CPU rate.
    /// </summary>
    public static double SpeedFor(string fanName, double? cpuLoad, double? gpuLoad)
    {
        if (DriverFor(fanName) == FanDriver.Cpu)
            return SpeedFromLoad(cpuLoad);

        // NaN counts as missing here, so a valid reading from the other source wins rather than
        // Max returning NaN.
        double? cpu = cpuLoad is null or double.NaN ? null : cpuLoad;
        double? gpu = gpuLoad is null or double.NaN ? null : gpuLoad;
        // When both loads are missing the null reaches SpeedFromLoad and yields the minimum rate.
        return SpeedFromLoad(cpu is null ? gpu
            : gpu is null ? cpu
            : Math.Max(cpu.Value, gpu.Value));
    }

    /// <summary>
    /// Rotation period for a given speed: a marker moving at <paramref name="degPerSecond"/>
    /// completes one turn every 360/deg seconds.
    /// Guarded against a zero speed, which would divide by zero if a caller passes it.
    /// </summary>
    public static double TurnSeconds(double degPerSecond) => 360 / Math.Max(1, degPerSecond);

    /// <summary>
    /// Maps the ellipse centred at (cx,cy) with radii (rx,ry), tilted by
    /// <paramref name="tiltDeg"/>, onto the unit circle.
    /// </summary>
    public static AffineMap EllipseToCircle(double cx, double cy, double rx,
        double ry, double tiltDeg) =>
        AffineMap.Translation(-cx, -cy)
            .Then(AffineMap.Rotation(-tiltDeg))
            .Then(AffineMap.Scale(1 / rx, 1 / ry));

    /// <summary>
    /// Inverse of EllipseToCircle, applying the same steps in reverse order with inverted values.
    /// </summary>
    public static AffineMap CircleToEllipse(double cx, double cy, double rx,
        double ry, double tiltDeg) =>
        AffineMap.Scale(rx, ry)
            .Then(AffineMap.Rotation(tiltDeg))
            .Then(AffineMap.Translation(cx, cy));

    /// <summary>Rotate φ about the ellipse centre, following the ellipse's shape.</summary>
    public static AffineMap SpinInEllipse(double cx, double cy, double rx,
        double ry, double tiltDeg, double phiDeg) =>
        EllipseToCircle(cx, cy, rx, ry, tiltDeg)
            .Then(AffineMap.Rotation(phiDeg))
            .Then(CircleToEllipse(cx, cy, rx, ry, tiltDeg));
}
