namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Probe-time refresh-rate snapshot: current and maximum refresh rate in Hz.
/// </summary>
public record DisplayRefreshProbeResult(int CurrentHz, int MaxHz);
