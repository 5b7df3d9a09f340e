namespace BeldaLin.App.ViewModels;

/// <summary>
/// Which temperature sensor drives the virtual case fans: <c>Cpu</c> = the CPU package,
/// <c>CpuOrGpu</c> = the hotter of the two.
/// </summary>
public enum FanDriver { Cpu, CpuOrGpu }
