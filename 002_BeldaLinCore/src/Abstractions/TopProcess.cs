namespace BeldaLin.Core.Abstractions;

/// <summary>A single process and its CPU usage as a percentage.</summary>
public readonly record struct TopProcess(string Name, double CpuPercent);
