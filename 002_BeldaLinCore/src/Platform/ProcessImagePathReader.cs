using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Interop;

namespace BeldaLin.Core.Platform;

/// <summary>
/// The "quiet" image path of a process: read from the system by pid (SystemProcessIdInformation)
/// without opening the process, as an NT device path, then turned into a drive path through a
/// device map from QueryDosDevice.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessImagePathReader
{
    /// <summary>NT device name ("\Device\HarddiskVolume3") to drive ("C:") for every drive now mapped.</summary>
    public static IReadOnlyDictionary<string, string> BuildDeviceMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var target = new char[1024];
        foreach (var root in Environment.GetLogicalDrives())
        {
            string drive = root.TrimEnd('\\');
            uint written = NativeMethods.QueryDosDevice(drive, target, (uint)target.Length);
            if (written == 0) continue;
            // The answer is a NUL-separated list; its first name is the current mapping.
            int end = Array.IndexOf(target, '\0');
            if (end > 0) map[new string(target, 0, end)] = drive;
        }
        return map;
    }

    /// <summary>The drive path of <paramref name="pid"/>'s image, or null when it can't be read or mapped.</summary>
    public static string? TryGet(int pid, IReadOnlyDictionary<string, string> deviceMap)
    {
        // The idle process and System have no image file.
        if (pid <= 4) return null;
        string? ntPath = TryGetNtPath(pid);
        return ntPath == null ? null : ToDrivePath(ntPath, deviceMap);
    }

    /// <summary>
    /// Replaces the device prefix with its drive. The prefix must end at a backslash, so
    /// "\Device\HarddiskVolume1" does not match a path on "\Device\HarddiskVolume10".
    /// </summary>
    public static string? ToDrivePath(string ntPath, IReadOnlyDictionary<string, string> deviceMap)
    {
        foreach (var (device, drive) in deviceMap)
        {
            if (ntPath.Length > device.Length && ntPath[device.Length] == '\\'
                && ntPath.StartsWith(device, StringComparison.OrdinalIgnoreCase))
                return drive + ntPath.Substring(device.Length);
        }
        return null;
    }

    private static string? TryGetNtPath(int pid)
    {
        ushort capacity = 520;
        // A longer path reports its size through MaximumLength; one retry takes it.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            IntPtr buffer = Marshal.AllocHGlobal(capacity);
            try
            {
                var info = new NativeMethods.SYSTEM_PROCESS_ID_INFORMATION
                {
                    ProcessId = new IntPtr(pid),
                    ImageName = new NativeMethods.UNICODE_STRING { MaximumLength = capacity, Buffer = buffer },
                };
                int status = NativeMethods.NtQuerySystemInformation(NativeMethods.SystemProcessIdInformation, ref info,
                    Marshal.SizeOf<NativeMethods.SYSTEM_PROCESS_ID_INFORMATION>(), out _);
                if (status == NativeMethods.STATUS_INFO_LENGTH_MISMATCH && info.ImageName.MaximumLength > capacity)
                {
                    capacity = info.ImageName.MaximumLength;
                    continue;
                }
                if (status < 0 || info.ImageName.Length == 0) return null;
                return Marshal.PtrToStringUni(buffer, info.ImageName.Length / 2);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        return null;
    }
}
