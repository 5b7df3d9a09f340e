namespace BeldaLin.Core.Checks;

/// <summary>
/// Snapshot of a GPU adapter's installed driver from WMI <c>Win32_VideoController</c>.
/// </summary>
public record GpuDriverSeen(string DeviceId, string Name, string DriverVersion, string DriverDate);
