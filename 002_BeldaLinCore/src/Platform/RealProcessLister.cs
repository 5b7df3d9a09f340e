/*
 * Lists running processes in two passes. First, one Toolhelp snapshot is copied into Entry rows,
 * each with a quiet image path read through ProcessImagePathReader using a device map built once
 * per call, and the snapshot is closed. If neverOpen is given, it sees rows with only that quiet
 * data and returns pids to skip. Then each eligible process is opened with query-limited access to
 * fill in the full path, start time, working set and file version details. Skipped or unopenable
 * processes still appear, carrying only the snapshot data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Interop;
using BeldaLin.Core.Models;
using System.IO;

namespace BeldaLin.Core.Platform;

public class RealProcessLister : IProcessLister
{
    /// <summary>
    /// canOpen is asked once per process by name and pid; neverOpen is called once with the whole
    /// quiet list and returns a set of pids. A null delegate imposes no restriction of its own.
    /// </summary>
    public IReadOnlyList<RunningProcess> List(
        Func<string, int, bool>? canOpen = null,
        Func<IReadOnlyList<RunningProcess>, ISet<int>>? neverOpen = null)
    {
        var list = new List<RunningProcess>();
        var entries = new List<Entry>();

        // Process enumeration is one Toolhelp snapshot; the entries are copied out first and the
        // snapshot is closed before any process is opened.
        IntPtr snapshot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
        // A failed snapshot yields an empty list rather than an exception.
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1))
            return list;

        // Path probes use one device map per scan; a drive mapped or unmapped later is picked up on
        // the next scan.
        IReadOnlyDictionary<string, string> deviceMap = ProcessImagePathReader.BuildDeviceMap();

        try
        {
            var proc = new NativeMethods.PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<NativeMethods.PROCESSENTRY32>() };
            if (!NativeMethods.Process32First(snapshot, ref proc))
                return list;

            do
            {
                int pid = (int)proc.th32ProcessID;
                // The quiet path may be null; pid, parent pid and thread count are cast from
                // unsigned snapshot fields.
                entries.Add(new Entry(pid, (int)proc.th32ParentProcessID, proc.szExeFile, (int)proc.cntThreads,
                    ProcessImagePathReader.TryGet(pid, deviceMap)));
            } while (NativeMethods.Process32Next(snapshot, ref proc));
        }
        finally
        {
            NativeMethods.CloseHandle(snapshot);
        }

        // The caller decides from the unopened rows which pids must never be opened.
        ISet<int> neverOpenPids = new HashSet<int>();
        if (neverOpen != null)
        {
            var quiet = new List<RunningProcess>(entries.Count);
            foreach (var e in entries)
            {
                // Quiet rows carry a null start time, zero working set and null company and
                // product, so neverOpen decides from pid, parent, name, path and thread count
                // alone.
                quiet.Add(new RunningProcess(e.Pid, e.ParentPid, e.Name, e.QuietPath,
                    null, 0, e.Threads, 0, null, null));
            }
            neverOpenPids = neverOpen(quiet);
        }

        // When neverOpen is given, a row with a null quiet path is never opened. Otherwise a
        // process is opened only if its pid is not in the returned set, canOpen allows it, and the
        // pid is above 4.
        foreach (var e in entries)
        {
            int pid = e.Pid;
            int parentPid = e.ParentPid;
            string name = e.Name;
            int threads = e.Threads;
            string? path = e.QuietPath;
            DateTime? startTime = null;
            double workingSetMb = 0;
            string? company = null;
            string? product = null;

            // PID 0-4 are not meaningful process opens.
            if ((neverOpen == null || e.QuietPath != null)
                && !neverOpenPids.Contains(pid)
                && (canOpen == null || canOpen(name, pid))
                && pid > 4)
            {
                IntPtr hProc = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (hProc != IntPtr.Zero)
                {
                    try
                    {
                        var nameSb = new StringBuilder(1024);
                        int size = nameSb.Capacity;
                        // A successful query on the opened handle replaces the quiet path with the
                        // full image path.
                        if (NativeMethods.QueryFullProcessImageName(hProc, 0, nameSb, ref size))
                            path = nameSb.ToString();

                        // A zero creation time is ignored, and a failed conversion leaves the
                        // start time null.
                        if (NativeMethods.GetProcessTimes(hProc, out long ft, out _, out _, out _) && ft > 0)
                        {
                            try { startTime = ProcessIdentity.FromFileTime(ft); }
                            catch { }
                        }

                        var counters = new NativeMethods.PROCESS_MEMORY_COUNTERS
                        {
                            cb = (uint)Marshal.SizeOf<NativeMethods.PROCESS_MEMORY_COUNTERS>()
                        };
                        // Bytes are divided by 1048576 to give megabytes: 52428800 bytes becomes
                        // 50.0.
                        if (NativeMethods.GetProcessMemoryInfo(hProc, out counters, counters.cb))
                            workingSetMb = counters.WorkingSetSize.ToUInt64() / 1048576.0;

                        // Version details are read only for a file that exists; any failure leaves
                        // company and product null.
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        {
                            try
                            {
                                var info = FileVersionInfo.GetVersionInfo(path);
                                company = info.CompanyName;
                                product = info.ProductName;
                            }
                            catch { }
                        }
                    }
                    finally
                    {
                        NativeMethods.CloseHandle(hProc);
                    }
                }
            }

            // The working set is rounded to two decimals, for example 12.3456 becomes 12.35; the
            // eighth argument is always 0 here.
            list.Add(new RunningProcess(pid, parentPid, name, path, startTime, Math.Round(workingSetMb, 2), threads, 0, company, product));
        }

        return list;
    }

    /// <summary>
    /// Holds the snapshot fields plus the quiet path so the snapshot can be closed before any
    /// process is opened.
    /// </summary>
    private readonly record struct Entry(int Pid, int ParentPid, string Name, int Threads, string? QuietPath);
}
