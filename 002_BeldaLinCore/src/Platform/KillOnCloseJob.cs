using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Interop;

namespace BeldaLin.Core.Platform;

/// <summary>
/// One job object per program run, set to kill its processes when its last handle closes. The
/// handle is held until the program exits, so a process assigned here never outlives it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class KillOnCloseJob
{
    private static readonly Lazy<IntPtr> Job = new(Create);

    /// <summary>False when the job or the process can't be had, or the assignment fails.</summary>
    public static bool Assign(int pid)
    {
        IntPtr job = Job.Value;
        if (job == IntPtr.Zero) return false;
        IntPtr process = NativeMethods.OpenProcess(NativeMethods.PROCESS_SET_QUOTA | NativeMethods.PROCESS_TERMINATE, false, pid);
        if (process == IntPtr.Zero) return false;
        try { return NativeMethods.AssignProcessToJobObject(job, process); }
        finally { NativeMethods.CloseHandle(process); }
    }

    private static IntPtr Create()
    {
        IntPtr job = NativeMethods.CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero) return IntPtr.Zero;
        var info = new NativeMethods.JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        info.BasicLimitInformation.LimitFlags = NativeMethods.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
        if (NativeMethods.SetInformationJobObject(job, NativeMethods.JobObjectExtendedLimitInformation, ref info,
                (uint)Marshal.SizeOf<NativeMethods.JOBOBJECT_EXTENDED_LIMIT_INFORMATION>()))
            return job;
        NativeMethods.CloseHandle(job);
        return IntPtr.Zero;
    }
}
