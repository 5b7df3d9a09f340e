namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Probe-time memory configuration: configured and rated speed, DIMM count and whether
/// the memory runs in dual channel.
/// </summary>
public record MemoryProbeResult(
    uint ConfiguredSpeed,
    uint RatedSpeed,
    int DimmCount,
    bool IsDualChannel);
