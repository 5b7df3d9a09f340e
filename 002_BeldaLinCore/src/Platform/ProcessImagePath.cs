using System.Runtime.Versioning;
using System.Text;
using BeldaLin.Core.Interop;

namespace BeldaLin.Core.Platform;

/// <summary>
/// The full image path of a running process, read through a query-limited handle.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessImagePath
{
    /// <summary>Null when the process can't be opened or its path read.</summary>
    public static string? TryGet(int pid)
    {
        IntPtr handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return NativeMethods.QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally { NativeMethods.CloseHandle(handle); }
    }
}
