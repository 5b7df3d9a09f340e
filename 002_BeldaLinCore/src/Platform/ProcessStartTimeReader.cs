using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Interop;

namespace BeldaLin.Core.Platform;

/// <summary>
/// Process start times from one system process listing (NtQuerySystemInformation), which opens
/// no process, so it also reads processes the program may not open.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessStartTimeReader
{
    /// <summary>Start time (UTC) by pid; null when the listing can't be read.</summary>
    public static IReadOnlyDictionary<int, DateTime>? TryGetAll()
    {
        var all = ReadAll();
        if (all == null) return null;
        var starts = new Dictionary<int, DateTime>(all.Count);
        foreach (var (pid, entry) in all)
        {
            // The idle process has no start time; a value out of range is left out too.
            if (entry.CreateTime <= 0) continue;
            try { starts[pid] = ProcessIdentity.FromFileTime(entry.CreateTime); }
            catch (ArgumentOutOfRangeException) { }
        }
        return starts;
    }

    /// <summary>
    /// Found with the start time; NotRunning when the pid is not listed or has no thread left
    /// (it exited); Unknown when the listing or the time can't be read.
    /// </summary>
    public static StartTimeLookup TryGet(int pid, out DateTime start)
    {
        start = default;
        var all = ReadAll();
        if (all == null) return StartTimeLookup.Unknown;
        if (!all.TryGetValue(pid, out var entry) || entry.Threads == 0) return StartTimeLookup.NotRunning;
        if (entry.CreateTime <= 0) return StartTimeLookup.Unknown;
        try { start = ProcessIdentity.FromFileTime(entry.CreateTime); }
        catch (ArgumentOutOfRangeException) { return StartTimeLookup.Unknown; }
        return StartTimeLookup.Found;
    }

    private static Dictionary<int, (long CreateTime, uint Threads)>? ReadAll()
    {
        int size = 512 * 1024;
        // The list grows between calls, so a too-small buffer is retried a few times.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                int status = NativeMethods.NtQuerySystemInformation(NativeMethods.SystemProcessInformation, buffer, size, out int needed);
                if (status == NativeMethods.STATUS_INFO_LENGTH_MISMATCH)
                {
                    size = Math.Max(size * 2, needed + 64 * 1024);
                    continue;
                }
                if (status < 0) return null;

                var result = new Dictionary<int, (long, uint)>();
                int offset = 0;
                while (true)
                {
                    var info = Marshal.PtrToStructure<NativeMethods.SYSTEM_PROCESS_INFORMATION>(buffer + offset);
                    result[(int)info.UniqueProcessId] = (info.CreateTime, info.NumberOfThreads);
                    if (info.NextEntryOffset == 0) break;
                    offset += (int)info.NextEntryOffset;
                }
                return result;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        return null;
    }
}
