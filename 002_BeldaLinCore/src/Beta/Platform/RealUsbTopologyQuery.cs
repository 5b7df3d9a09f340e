/*
 * Lists the present USB and HID devices from WMI and tags each one with its USB root hub. The hub
 * is found by walking the device's parents in the cfgmgr32 device tree. Devices with no root-hub
 * ancestor are dropped. The WMI query blocks until it finishes.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.Beta.Platform;

/// <summary>
/// IUsbTopologyQuery: the present USB and HID devices from WMI's <c>Win32_PnPEntity</c>, each
/// with the USB root hub above it, found by walking the device tree with cfgmgr32. Devices not
/// under a root hub are left out.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealUsbTopologyQuery : IUsbTopologyQuery
{
    private const int CrSuccess = 0;
    private const int MaxDeviceIdLength = 200;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buffer, int bufferLength, uint flags);

    private readonly IWmiQuery _wmi = new RealWmiQuery();

    public IReadOnlyList<UsbRawDevice> GetUsbDevices()
    {
        // PNPDeviceID prefixes select the USB and HID enumerated devices.
        var rows = _wmi.QueryAsync(@"root\cimv2",
                "SELECT DeviceID, Name, PNPClass, Service FROM Win32_PnPEntity " +
                "WHERE PNPDeviceID LIKE 'USB%' OR PNPDeviceID LIKE 'HID%'")
            .GetAwaiter().GetResult();

        var devices = new List<UsbRawDevice>();
        foreach (var row in rows)
        {
            string id = row.GetValueOrDefault("DeviceID")?.ToString() ?? string.Empty;
            string? rootHub = FindRootHub(id);
            // Devices the tree walk could not place under a root hub are left out.
            if (rootHub is null) continue;
            devices.Add(new UsbRawDevice(id,
                row.GetValueOrDefault("Name")?.ToString() ?? id,
                row.GetValueOrDefault("PNPClass")?.ToString() ?? string.Empty,
                row.GetValueOrDefault("Service")?.ToString() ?? string.Empty,
                rootHub));
        }
        return devices;
    }

    /// <summary>The id of the nearest <c>USB\ROOT_HUB…</c> ancestor, or null.</summary>
    private static string? FindRootHub(string deviceId)
    {
        // An empty id or a node that cannot be located gives null.
        if (deviceId.Length == 0 || CM_Locate_DevNodeW(out uint node, deviceId, 0) != CrSuccess) return null;
        // One extra char leaves room for the terminator.
        var buffer = new char[MaxDeviceIdLength + 1];
        while (CM_Get_Parent(out uint parent, node, 0) == CrSuccess)
        {
            if (CM_Get_Device_IDW(parent, buffer, buffer.Length, 0) != CrSuccess) return null;
            int end = Array.IndexOf(buffer, '\0');
            // Cut at the first NUL; the whole buffer is used when there is none.
            string id = new string(buffer, 0, end < 0 ? buffer.Length : end);
            // The nearest match wins: e.g. a HID device under a USB device under the hub returns
            // on the second step.
            if (id.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase)) return id;
            // Climbing stops when CM_Get_Parent fails at the tree's top, which gives null.
            node = parent;
        }
        return null;
    }
}
