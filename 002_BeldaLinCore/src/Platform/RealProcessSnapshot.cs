using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Interop;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BeldaLin.Core.Platform
{
    /// <summary>
    /// IProcessSnapshot backed by a single Toolhelp32 process-listing. Process start
    /// times come from ProcessStartTimeReader; if it yields nothing, every
    /// ProcSnap.StartTimeUtc is null.
    /// </summary>
    public class RealProcessSnapshot : IProcessSnapshot
    {
        public IReadOnlyList<ProcSnap> Snapshot()
        {
            var list = new List<ProcSnap>();
            // ProcessStartTimeReader can return null; each PID lookup below is guarded so that
            // case gives null start times, not an exception.
            var starts = ProcessStartTimeReader.TryGetAll();  // may be null

            IntPtr snap = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
            // CreateToolhelp32Snapshot reports failure as INVALID_HANDLE_VALUE (-1); zero is also
            // refused so the handle is never used or closed when invalid.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1))
                return list;  // snapshot unavailable — empty list, not a crash
            try
            {
                // dwSize must be set to the struct size before Process32First or the call fails.
                var entry = new NativeMethods.PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<NativeMethods.PROCESSENTRY32>() };
                if (!NativeMethods.Process32First(snap, ref entry)) return list;
                do
                {
                    // A PID missing from the start-time map gets null rather than a default date.
                    DateTime? st = starts != null && starts.TryGetValue((int)entry.th32ProcessID, out var t) ? t : (DateTime?)null;
                    list.Add(new ProcSnap((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, entry.szExeFile, st));
                } while (NativeMethods.Process32Next(snap, ref entry));
            }
            finally { NativeMethods.CloseHandle(snap); }
            return list;
        }
    }
}
