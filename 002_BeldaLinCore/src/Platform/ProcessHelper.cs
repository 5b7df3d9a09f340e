using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Interop;

namespace BeldaLin.Core.Platform;

/// <summary>
/// Process facts read from a Toolhelp32 snapshot.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessHelper
{
    /// <summary>The pid of the process that started <paramref name="pid"/>, or 0 when it isn't found.</summary>
    public static int GetParentProcessId(int pid)
    {
        IntPtr snapshot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return 0;
        try
        {
            var entry = new NativeMethods.PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<NativeMethods.PROCESSENTRY32>() };
            if (!NativeMethods.Process32First(snapshot, ref entry)) return 0;
            do
            {
                if (entry.th32ProcessID == pid) return (int)entry.th32ParentProcessID;
            } while (NativeMethods.Process32Next(snapshot, ref entry));
            return 0;
        }
        finally { NativeMethods.CloseHandle(snapshot); }
    }
}
