namespace BeldaLin.Core.Abstractions;

/// <summary>A display adapter as reported by <c>Win32_VideoController</c>.</summary>
public record GpuDriverInfo(string Name, string DriverVersion);
