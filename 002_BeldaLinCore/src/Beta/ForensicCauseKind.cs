namespace BeldaLin.Core.Beta;

/// <summary>The resource a Freeze Forensic cause names.</summary>
public enum ForensicCauseKind { Disk, Memory, Network, CpuBackground, CpuCore, ContextSwitches }
