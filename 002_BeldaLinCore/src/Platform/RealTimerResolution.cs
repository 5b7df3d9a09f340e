using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Interop;

namespace BeldaLin.Core.Platform;

/// <summary>
/// ITimerResolution over ntdll's NtQueryTimerResolution and NtSetTimerResolution. ntdll's
/// "minimum" resolution is the coarsest interval (156250) and its "maximum" the finest (5000).
/// A refused call throws.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealTimerResolution : ITimerResolution
{
    /// <summary>PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION.</summary>
    private const uint IgnoreTimerResolution = 0x4;

    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint minimum, out uint maximum, out uint current);

    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool set, out uint current);

    public TimerResolutionInfo Query()
    {
        Check(NtQueryTimerResolution(out var min, out var max, out var current), "NtQueryTimerResolution");
        return new TimerResolutionInfo(min, max, current);
    }

    public uint Request(uint resolution)
    {
        Check(NtSetTimerResolution(resolution, true, out var current), "NtSetTimerResolution");
        return current;
    }

    public uint Release(uint resolution)
    {
        Check(NtSetTimerResolution(resolution, false, out var current), "NtSetTimerResolution");
        return current;
    }

    /// <summary>
    /// Since Windows 11 a minimised or hidden process's request may be ignored; this opts the
    /// program out of that throttling.
    /// </summary>
    public void KeepHonouredWhenMinimized()
    {
        var state = new NativeMethods.PROCESS_POWER_THROTTLING_STATE
        {
            Version = 1, // PROCESS_POWER_THROTTLING_CURRENT_VERSION
            ControlMask = IgnoreTimerResolution,
            StateMask = 0,
        };
        using var self = Process.GetCurrentProcess();
        if (!NativeMethods.SetProcessInformation(self.Handle, NativeMethods.ProcessPowerThrottling, ref state,
                (uint)Marshal.SizeOf<NativeMethods.PROCESS_POWER_THROTTLING_STATE>()))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private static void Check(int status, string call)
    {
        if (status < 0)
            throw new InvalidOperationException($"{call} failed with status 0x{status:X8}.");
    }
}
