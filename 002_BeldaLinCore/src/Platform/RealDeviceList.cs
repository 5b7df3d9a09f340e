using System.Runtime.Versioning;
using System.Security;
using BeldaLin.Core.Abstractions;
using Microsoft.Win32;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IDeviceList over the registry's HKLM\SYSTEM\CurrentControlSet\Enum\PCI: each present device
/// instance with its name, class, driver service and MSISupported value.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealDeviceList : IDeviceList
{
    private const string PciRoot = @"SYSTEM\CurrentControlSet\Enum\PCI";

    private readonly IMsiRegistry _msiRegistry;

    public RealDeviceList(IMsiRegistry msiRegistry)
    {
        _msiRegistry = msiRegistry ?? throw new ArgumentNullException(nameof(msiRegistry));
    }

    public IReadOnlyList<PciDeviceInfo> ListDevices()
    {
        var devices = new List<PciDeviceInfo>();
        using var pci = Registry.LocalMachine.OpenSubKey(PciRoot);
        if (pci == null) return devices;

        foreach (var hardwareId in pci.GetSubKeyNames())
        {
            using var hardwareKey = pci.OpenSubKey(hardwareId);
            if (hardwareKey == null) continue;
            foreach (var instance in hardwareKey.GetSubKeyNames())
            {
                try
                {
                    using var key = hardwareKey.OpenSubKey(instance);
                    // The volatile Control subkey exists only for devices present in this boot, so
                    // devices that were removed are left out.
                    if (key == null || !key.GetSubKeyNames().Contains("Control", StringComparer.OrdinalIgnoreCase))
                        continue;
                    var instanceId = $@"PCI\{hardwareId}\{instance}";
                    devices.Add(new PciDeviceInfo(
                        instanceId,
                        DisplayName(key.GetValue("FriendlyName") as string ?? key.GetValue("DeviceDesc") as string),
                        key.GetValue("Class") as string ?? string.Empty,
                        _msiRegistry.GetMsiSupported(instanceId),
                        key.GetValue("Service") as string));
                }
                catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
                {
                    // An unreadable instance is skipped; the rest are still listed.
                }
            }
        }
        return devices;
    }

    /// <summary>DeviceDesc is often "@oem1.inf,%key%;Name": the text after the last ';' is the name.</summary>
    private static string DisplayName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var semicolon = raw.LastIndexOf(';');
        return (semicolon >= 0 ? raw[(semicolon + 1)..] : raw).Trim();
    }
}
