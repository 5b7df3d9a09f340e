using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Interop;
using BeldaLin.Core.Protection;
using System.Collections.Generic;

namespace BeldaLin.Core.Platform;

/// <summary>
/// Every change path classifies protection first, then acts only on a handle from OpenVerified,
/// which checks start time and image path on that same handle.
/// </summary>
public class RealProcessControl : IProcessControl
{
    // PriorityClass constants in Win32
    private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
    private const uint IDLE_PRIORITY_CLASS = 0x00000040;
    private const uint HIGH_PRIORITY_CLASS = 0x00000080;
    private const uint REALTIME_PRIORITY_CLASS = 0x00000100;
    private const uint BELOW_NORMAL_PRIORITY_CLASS = 0x00004000;
    private const uint ABOVE_NORMAL_PRIORITY_CLASS = 0x00008000;

    private readonly ProtectionPolicy _policy;
    private readonly Func<int, bool>? _isGameProcess; // Allows injecting IGameIdentifier

    // Device-path map: re-enumerating every QueryDosDevice on every check is costly, but a map built at
    // startup goes stale when a drive is mapped/unmapped. Cache it and rebuild it once it is older than
    // the caller's limit.
    private IReadOnlyDictionary<string, string>? _deviceMap;
    private long _deviceMapAtMs;
    private readonly object _deviceMapLock = new();

    public RealProcessControl(ProtectionPolicy policy, Func<int, bool>? isGameProcess = null)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _isGameProcess = isGameProcess;
    }

    /// <summary>
    /// Unknown counts as protected here, so a change is refused when the name, the game check or
    /// the path cannot be read.
    /// </summary>
    private bool IsProtectedForChange(int pid) => ClassifyProtection(pid) != Verdict.Clear;

    /// <summary>The protection verdict for a running process, in three kinds. The change paths block
    /// anything but Clear; undo and resume refuse only Protected, so an unreadable process can still
    /// be restored.</summary>
    private enum Verdict { Clear, Unknown, Protected }

    /// <summary>
    /// Order: pid, snapshot name, name policy, game check, image path. An Unknown from the game
    /// check is kept, but a protected path still turns it into Protected.
    /// </summary>
    private Verdict ClassifyProtection(int pid)
    {
        if (pid <= 0) return Verdict.Protected; // Never touch the System Idle Process or invalid pids

        string? name = GetProcessName(pid);
        if (string.IsNullOrEmpty(name)) return Verdict.Unknown;

        if (_policy.IsProtectedName(name))
            return Verdict.Protected;

        // The identifier is best-effort and may throw; a failure downgrades to Unknown rather than
        // pretending the process is clear.
        Verdict verdict = Verdict.Clear;
        if (_isGameProcess != null)
        {
            try
            {
                if (_isGameProcess(pid))
                    return Verdict.Protected; // Do NOT apply optimizations to the game itself
            }
            catch
            {
                // Do not return here: the path check below must still run so a protected folder
                // yields Protected.
                verdict = Verdict.Unknown;
            }
        }


        // Check folder protection: the 60s map first, then a map no older than 5s for paths the
        // older map cannot resolve. Protection must not fail open on a stale map — an exception here
        // also downgrades to Unknown.
        string? fullPath;
        try
        {
            // The 5 s lookup runs only when the 60 s map cannot resolve the path. It may rebuild
            // the shared cache, which then also serves later 60 s callers.
            fullPath = ProcessImagePathReader.TryGet(pid, DeviceMap(60000))
                       ?? ProcessImagePathReader.TryGet(pid, DeviceMap(5000));
        }
        catch
        {
            return Verdict.Unknown;
        }

        if (fullPath == null) return Verdict.Unknown;

        return _policy.IsProtectedPath(fullPath) ? Verdict.Protected : verdict;
    }

    public string? TryGetImagePath(int pid)
    {
        // Uses the 60 s map with no 5 s retry; any exception becomes null.
        try { return ProcessImagePathReader.TryGet(pid, DeviceMap()); }
        catch { return null; }
    }

    /// <summary>Reports Failed, not Protected, when the process cannot be opened or its start time
    /// and image path no longer match the expected identity.</summary>
    public UndoApply SetAffinityForUndo(int pid, DateTime expectedStartUtc, string expectedPath, long mask)
    {
        // Only Protected refuses an undo. Unknown still goes on to the verified open, with
        // requirePath false so the start time alone can match.
        if (ClassifyProtection(pid) == Verdict.Protected)
            return UndoApply.Protected;
        return ApplyAffinity(pid, expectedStartUtc, expectedPath, false, mask) ? UndoApply.Applied : UndoApply.Failed;
    }

    public UndoApply SetPriorityForUndo(int pid, DateTime expectedStartUtc, string expectedPath, string priorityClass)
    {
        if (ClassifyProtection(pid) == Verdict.Protected)
            return UndoApply.Protected;
        return ApplyPriority(pid, expectedStartUtc, expectedPath, false, PriorityClamp.ForUndo(priorityClass))
            ? UndoApply.Applied : UndoApply.Failed;
    }

    /// <summary>The device map used for path-based protection checks, rebuilt when it is older than
    /// <paramref name="refreshIfOlderThanMs"/> milliseconds.</summary>
    private IReadOnlyDictionary<string, string> DeviceMap(long refreshIfOlderThanMs = 60000)
    {
        lock (_deviceMapLock)
        {
            var now = Environment.TickCount64;
            // The comparison is strict. Example: built at 10 000 ms and asked at 70 000 ms with a
            // 60 000 limit gives 60 000, not greater, so the map is reused. At 70 001 ms it is
            // rebuilt.
            if (_deviceMap == null || now - _deviceMapAtMs > refreshIfOlderThanMs)
            {
                _deviceMap = ProcessImagePathReader.BuildDeviceMap();
                _deviceMapAtMs = now;
            }
            return _deviceMap;
        }
    }

    private string? GetProcessName(int pid)
    {
        IntPtr snapshot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
        // Failure may come back as INVALID_HANDLE_VALUE (-1), so both -1 and zero are checked.
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return null;

        try
        {
            var proc = new NativeMethods.PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<NativeMethods.PROCESSENTRY32>() };
            if (NativeMethods.Process32First(snapshot, ref proc))
            {
                do
                {
                    // Returns the first match. Null when the pid is not in the snapshot, for
                    // example after the process exited.
                    if (proc.th32ProcessID == pid) return proc.szExeFile;
                } while (NativeMethods.Process32Next(snapshot, ref proc));
            }
        }
        finally { NativeMethods.CloseHandle(snapshot); }
        return null;
    }

    // A pid can be reused between snapshot and action: the handle is only returned when the process
    // behind it matches the expected start time and image path.
    private IntPtr OpenVerified(int pid, uint access, DateTime? expectedStartUtc, string? expectedPath, bool requirePath)
    {
        bool hasPath = !string.IsNullOrWhiteSpace(expectedPath);
        // At least one identity fact is needed. With neither a start time nor a path, nothing is
        // opened.
        if (requirePath && !hasPath) return IntPtr.Zero;
        if (expectedStartUtc is null && !hasPath) return IntPtr.Zero;

        // Query-limited access is always added so the identity can be read from the same handle.
        IntPtr handle = NativeMethods.OpenProcess(access | NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return IntPtr.Zero;

        bool ok = false;
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            bool queried = NativeMethods.QueryFullProcessImageName(handle, 0, sb, ref size);
            // Failed queries are not decided here: their results go to HandleVerified together
            // with the policy's path check.
            bool timesOk = NativeMethods.GetProcessTimes(handle, out long creationFileTime, out _, out _, out _);
            string actualPath = queried ? sb.ToString() : string.Empty;
            ok = ProcessIdentity.HandleVerified(
                expectedStartUtc,
                expectedPath,
                requirePath,
                timesOk,
                timesOk ? ProcessIdentity.FromFileTime(creationFileTime) : default,
                queried,
                actualPath,
                _policy.IsProtectedPath);
        }
        catch { ok = false; }

        // On any failed check the handle is closed here. A returned handle belongs to the caller,
        // who must close it.
        if (!ok) { NativeMethods.CloseHandle(handle); return IntPtr.Zero; }
        return handle;
    }

    /// <summary>The precise UTC start time of a process (GetProcessTimes). <c>false</c> when the process
    /// can no longer be opened — already exited, or we lack rights.</summary>
    public bool TryGetStartTime(int pid, out DateTime start)
    {
        start = default;
        // The protection check comes before the open. An Unknown verdict also returns false with
        // start left at default.
        if (IsProtectedForChange(pid)) return false;

        IntPtr handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return false;
        try
        {
            if (NativeMethods.GetProcessTimes(handle, out long creation, out _, out _, out _))
            {
                start = DateTime.FromFileTimeUtc(creation);
                return true;
            }
            return false;
        }
        finally { NativeMethods.CloseHandle(handle); }
    }

    /// <summary>Start time through ProcessStartTimeReader, which tells a process that is not running
    /// apart from one whose start time cannot be read.</summary>
    public StartTimeLookup TryGetStartTimeForUndo(int pid, out DateTime start)
        => ProcessStartTimeReader.TryGet(pid, out start);

    public bool CloseGracefully(int pid)
    {
        if (IsProtectedForChange(pid)) return false;

        var windows = new List<IntPtr>();
        // The callback sees top-level windows. Only visible ones owned by pid are kept, and
        // returning true continues the enumeration.
        NativeMethods.EnumWindows((hWnd, lParam) =>
        {
            if (NativeMethods.IsWindowVisible(hWnd))
            {
                NativeMethods.GetWindowThreadProcessId(hWnd, out uint wPid);
                if (wPid == pid)
                {
                    windows.Add(hWnd);
                }
            }
            return true; // Continue enumeration
        }, IntPtr.Zero);

        // True means WM_CLOSE was posted to at least one window, not that the process exited.
        // PostMessage does not wait for the window to handle it.
        if (windows.Count == 0) return false;

        foreach (var hWnd in windows)
        {
            NativeMethods.PostMessage(hWnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
        return true;
    }

    /// <summary>
    /// Terminate the verified process. The pid is re-verified against <paramref name="expectedStartUtc"/>
    /// and <paramref name="expectedPath"/> on the handle that <c>TerminateProcess</c> acts on, so a
    /// process that exited and whose pid was recycled is refused rather than killed. A path is required.
    /// </summary>
    public bool Terminate(int pid, DateTime? expectedStartUtc, string? expectedPath)
    {
        if (IsProtectedForChange(pid)) return false;

        // requirePath is true: a terminate without an expected path is always refused.
        IntPtr handle = OpenVerified(pid, NativeMethods.PROCESS_TERMINATE, expectedStartUtc, expectedPath, true);
        if (handle == IntPtr.Zero) return false;
        try
        {
            return NativeMethods.TerminateProcess(handle, 1);
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    public bool Suspend(int pid, DateTime expectedStartUtc, string expectedPath)
    {
        if (IsProtectedForChange(pid)) return false;
        IntPtr handle = OpenVerified(pid, NativeMethods.PROCESS_SUSPEND_RESUME, expectedStartUtc, expectedPath, true);
        if (handle == IntPtr.Zero) return false;
        try
        {
            // NTSTATUS values of zero and above are success codes, so informational statuses also
            // count as success.
            return NativeMethods.NtSuspendProcess(handle) >= 0;
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    public bool Resume(int pid, DateTime expectedStartUtc, string expectedPath)
    {
        // Resume is the rollback of a suspend, so only a Protected verdict refuses it; an Unknown
        // verdict still lets a suspended process be resumed.
        if (pid <= 0 || ClassifyProtection(pid) == Verdict.Protected)
            return false;
        // requirePath is false, so a resume can be verified by start time alone when the recorded
        // path is empty.
        IntPtr handle = OpenVerified(pid, NativeMethods.PROCESS_SUSPEND_RESUME, expectedStartUtc, expectedPath, false);
        if (handle == IntPtr.Zero) return false;
        try
        {
            return NativeMethods.NtResumeProcess(handle) >= 0;
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Current affinity mask of the process. Opens with PROCESS_QUERY_LIMITED_INFORMATION and falls
    /// back to PROCESS_QUERY_INFORMATION when that open fails.
    /// </summary>
    public bool TryGetAffinity(int pid, out long mask)
    {
        mask = 0;
        if (IsProtectedForChange(pid)) return false;

        IntPtr handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
            handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return false;
        try
        {
            if (NativeMethods.GetProcessAffinityMask(handle, out IntPtr process, out _))
            {
                // The mask is pointer-sized, one bit per logical processor. Example: 0x5 means
                // processors 0 and 2.
                mask = process.ToInt64();
                return true;
            }
            return false;
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    public bool SetAffinity(int pid, DateTime expectedStartUtc, string expectedPath, long mask)
    {
        if (IsProtectedForChange(pid)) return false;
        return ApplyAffinity(pid, expectedStartUtc, expectedPath, true, mask);
    }

    private bool ApplyAffinity(int pid, DateTime expectedStartUtc, string expectedPath, bool requirePath, long mask)
    {
        IntPtr handle = OpenVerified(pid, NativeMethods.PROCESS_SET_INFORMATION, expectedStartUtc, expectedPath, requirePath);
        if (handle == IntPtr.Zero) return false;
        try
        {
            return NativeMethods.SetProcessAffinityMask(handle, new IntPtr(mask));
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    public bool TryGetPriority(int pid, out string priorityClass)
    {
        priorityClass = string.Empty;
        if (IsProtectedForChange(pid)) return false;

        IntPtr handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
            handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return false;
        try
        {
            uint pc = NativeMethods.GetPriorityClass(handle);
            // Zero means the call failed. Any unrecognised class value is reported as "Normal".
            if (pc == 0) return false;
            priorityClass = pc switch
            {
                NORMAL_PRIORITY_CLASS => "Normal",
                IDLE_PRIORITY_CLASS => "Idle",
                HIGH_PRIORITY_CLASS => "High",
                REALTIME_PRIORITY_CLASS => "RealTime",
                BELOW_NORMAL_PRIORITY_CLASS => "BelowNormal",
                ABOVE_NORMAL_PRIORITY_CLASS => "AboveNormal",
                _ => "Normal"
            };
            return true;
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    public bool SetPriority(int pid, DateTime expectedStartUtc, string expectedPath, string priorityClass)
    {
        if (IsProtectedForChange(pid)) return false;
        return ApplyPriority(pid, expectedStartUtc, expectedPath, true, priorityClass);
    }

    private bool ApplyPriority(int pid, DateTime expectedStartUtc, string expectedPath, bool requirePath, string priorityClass)
    {
        // Names match case-insensitively. Null or an unrecognised name falls back to Normal
        // instead of failing. Example: "High" gives 0x80.
        uint classConst = priorityClass?.ToLowerInvariant() switch
        {
            "idle" => IDLE_PRIORITY_CLASS,
            "belownormal" => BELOW_NORMAL_PRIORITY_CLASS,
            "normal" => NORMAL_PRIORITY_CLASS,
            "abovenormal" => ABOVE_NORMAL_PRIORITY_CLASS,
            "high" => HIGH_PRIORITY_CLASS,
            "realtime" => REALTIME_PRIORITY_CLASS,
            _ => NORMAL_PRIORITY_CLASS
        };

        IntPtr handle = OpenVerified(pid, NativeMethods.PROCESS_SET_INFORMATION, expectedStartUtc, expectedPath, requirePath);
        if (handle == IntPtr.Zero) return false;
        try
        {
            return NativeMethods.SetPriorityClass(handle, classConst);
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    public bool SetEcoQoS(int pid, DateTime expectedStartUtc, string expectedPath, bool on)
    {
        if (IsProtectedForChange(pid)) return false;
        // The path is required only when one was given, so an empty path lets the start time alone
        // verify the process.
        IntPtr handle = OpenVerified(pid, NativeMethods.PROCESS_SET_INFORMATION, expectedStartUtc, expectedPath,
            !string.IsNullOrWhiteSpace(expectedPath));
        if (handle == IntPtr.Zero) return false;
        try
        {
            var state = new NativeMethods.PROCESS_POWER_THROTTLING_STATE
            {
                Version = 1, // PROCESS_POWER_THROTTLING_CURRENT_VERSION
                ControlMask = NativeMethods.PROCESS_POWER_THROTTLING_EXECUTION_SPEED, // Control EcoQoS (Execution Speed)
                StateMask = on ? NativeMethods.PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0
            };

            int size = Marshal.SizeOf<NativeMethods.PROCESS_POWER_THROTTLING_STATE>();
            return NativeMethods.SetProcessInformation(handle, NativeMethods.ProcessPowerThrottling, ref state, (uint)size);
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    public int? GetForegroundProcessId()
    {
        IntPtr handle = NativeMethods.GetForegroundWindow();
        if (handle == IntPtr.Zero) return null;

        NativeMethods.GetWindowThreadProcessId(handle, out uint pid);
        // A pid of 0 from the window lookup is treated as no foreground process.
        return pid > 0 ? (int)pid : null;
    }

    /// <summary>Waits for exit with SYNCHRONIZE access only; that right suffices for
    /// WaitForSingleObject.</summary>
    public bool WaitForExit(int pid, DateTime? startTimeUtc, TimeSpan timeout)
    {
        // A known start time distinguishes the original process from a later pid reuse: when the pid
        // now belongs to another process, the original has exited.
        if (startTimeUtc is { } expectedStart)
        {
            var lookup = TryGetStartTimeForUndo(pid, out var current);
            if (lookup == StartTimeLookup.NotRunning)
                return true; // Exactly the recorded image has exited.
            if (lookup == StartTimeLookup.Unknown)
                return false;
            if (!ProcessIdentity.SameStart(current, expectedStart))
                return true; // The original exited and pid reuse produced another process.
        }
        // Protection is checked only after the identity test, so a protected pid whose original
        // has exited still reports true.
        if (ClassifyProtection(pid) == Verdict.Protected) return false;
        IntPtr handle = NativeMethods.OpenProcess(NativeMethods.SYNCHRONIZE, false, pid);
        if (handle == IntPtr.Zero)
        {
            // INVALID_PARAMETER means the pid is already free, which is what we wait for; any other
            // failure (such as access denied) does not count as exited.
            int err = Marshal.GetLastWin32Error();
            return err == 87; // ERROR_INVALID_PARAMETER
        }
        try
        {
            // MaxValue maps to INFINITE and negatives clamp to 0. Fractions are truncated: 2.5 s
            // gives 2500 ms and 1.9 ms gives 1 ms.
            uint ms = timeout == TimeSpan.MaxValue ? NativeMethods.INFINITE : (uint)Math.Max(0, timeout.TotalMilliseconds);
            // A timeout or a failed wait both return false.
            return NativeMethods.WaitForSingleObject(handle, ms) == NativeMethods.WAIT_OBJECT_0;
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }
}
