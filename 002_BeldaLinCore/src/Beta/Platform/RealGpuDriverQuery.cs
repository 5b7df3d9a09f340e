/*
 * Lists each video controller's name and driver version through a WMI query that blocks until
 * done.
 */
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.Beta.Platform;

/// <summary>IGpuDriverQuery over WMI's <c>Win32_VideoController</c>.</summary>
[SupportedOSPlatform("windows")]
public sealed class RealGpuDriverQuery : IGpuDriverQuery
{
    private readonly IWmiQuery _wmi = new RealWmiQuery();

    public IReadOnlyList<GpuDriverInfo> GetGpuDrivers()
    {
        // Blocks on the async query with its default timeout.
        var rows = _wmi.QueryAsync(@"root\cimv2", "SELECT Name, DriverVersion FROM Win32_VideoController")
            .GetAwaiter().GetResult();
        return rows
            .Select(r => new GpuDriverInfo(r.GetValueOrDefault("Name")?.ToString() ?? "Unknown GPU",
                r.GetValueOrDefault("DriverVersion")?.ToString() ?? string.Empty))
            .ToList();
    }
}
