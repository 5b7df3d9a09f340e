namespace BeldaLin.Core.Abstractions;

/// <summary>Outcome of a hypervisor probe.</summary>
public record HyperVProbeResult(bool HypervisorPresent);
