using System.Runtime.Versioning;
using System.Security;
using BeldaLin.Core.Abstractions;
using Microsoft.Win32;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IMsiRegistry over HKLM\SYSTEM\CurrentControlSet\Enum\{instance id}\Device Parameters\Interrupt
/// Management\MessageSignaledInterruptProperties, value MSISupported. Writes need administrator
/// rights and take effect after a restart.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealMsiRegistry : IMsiRegistry
{
    private const string ValueName = "MSISupported";

    private static string KeyPath(string instanceId) =>
        @"SYSTEM\CurrentControlSet\Enum\" + instanceId.Trim()
        + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";

    public int? GetMsiSupported(string instanceId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath(instanceId));
            return key?.GetValue(ValueName) is int value ? value : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public bool SetMsiSupported(string instanceId, int value)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(KeyPath(instanceId), writable: true);
            key.SetValue(ValueName, value, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>A value that is already absent counts as deleted.</summary>
    public bool DeleteMsiSupported(string instanceId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath(instanceId), writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
