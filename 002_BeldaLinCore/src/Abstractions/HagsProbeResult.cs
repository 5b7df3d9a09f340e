namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Probe-time HAGS (Hardware-accelerated GPU Scheduling) snapshot. Mode is null when
/// no value was found.
/// </summary>
public record HagsProbeResult(int? Mode);
