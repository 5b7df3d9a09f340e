/*
 * Builds a CpuTopology from Windows: name and vendor from the registry, cores and L3 cache groups
 * from two GetLogicalProcessorInformationEx queries whose variable-length records are walked by
 * byte offset. Processor lists come from group affinity masks and keep only processor group 0,
 * while the logical count counts set bits from every group. Cores are then marked as efficiency
 * cores by comparing efficiency classes and linked to the first L3 group sharing one of their
 * processors.
 */
using BeldaLin.Core.Interop;
using BeldaLin.Core.Models;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace BeldaLin.Core.Scan;

public class CpuTopologyReader : BeldaLin.Core.Abstractions.ICpuTopologyReader
{
    public CpuTopology Read()
    {
        var (cpuName, vendor) = ReadProcessorRegistry();

        var cores = new List<(byte EfficiencyClass, IReadOnlyList<int> LogicalProcessors)>();
        var caches = new List<(IReadOnlyList<int> LogicalProcessors, long Size)>();
        int logicalCount = 0;
        // A group affinity entry is a pointer-sized mask, a 2-byte group number and 6 reserved
        // bytes: 8+2+6=16 on 64-bit, 4+2+6=12 on 32-bit.
        int entrySize = IntPtr.Size == 8 ? 16 : 12; // GROUP_AFFINITY in the API payload (not padded)

        // ---- Core relationships ----
        var ptr = AllocateAndGetInfo(NativeMethods.LOGICAL_PROCESSOR_RELATIONSHIP.RelationProcessorCore, out int len);
        try
        {
            if (ptr != IntPtr.Zero)
            {
                int offset = 0;
                // The first group entry starts 32 bytes into a core record; each record gives its
                // own length at offset 4, and a length of zero or less stops the walk because the
                // loop could not advance.
                while (offset + 32 <= len)
                {
                    int entryLen = Marshal.ReadInt32(ptr, offset + 4);
                    if (entryLen <= 0) break;

                    byte effClass = Marshal.ReadByte(ptr, offset + 9);
                    short groupCount = Marshal.ReadInt16(ptr, offset + 30);
                    var lps = new List<int>();
                    for (int i = 0; i < groupCount; i++)
                    {
                        int gOff = offset + 32 + i * entrySize;
                        // Stops at the record's end so a group count larger than the record holds
                        // never reads into the next record.
                        if (gOff + entrySize > offset + entryLen) break;
                        ulong mask = IntPtr.Size == 8 ? (ulong)Marshal.ReadInt64(ptr, gOff) : (uint)Marshal.ReadInt32(ptr, gOff);
                        short grp = Marshal.ReadInt16(ptr, gOff + IntPtr.Size);
                        for (int b = 0; b < 64; b++)
                        {
                            if ((mask & (1UL << b)) != 0)
                            {
                                logicalCount++;
                                // Bits from other groups raise logicalCount only, since the stored
                                // indices carry no group number.
                                if (grp == 0) lps.Add(b);
                            }
                        }
                    }
                    cores.Add((effClass, lps));
                    offset += entryLen;
                }
            }
        }
        finally { if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr); }

        // ---- Cache relationships (L3 groups) ----
        ptr = AllocateAndGetInfo(NativeMethods.LOGICAL_PROCESSOR_RELATIONSHIP.RelationCache, out len);
        try
        {
            if (ptr != IntPtr.Zero)
            {
                int offset = 0;
                while (offset + 40 <= len)
                {
                    int entryLen = Marshal.ReadInt32(ptr, offset + 4);
                    if (entryLen <= 0) break;
                    byte cacheType = Marshal.ReadByte(ptr, offset + 8);
                    // Only records whose byte at offset 8 equals 3 become cache groups; the rest
                    // are skipped by their length.
                    if (cacheType == 3) // unified cache = typically L3
                    {
                        int cacheSize = Marshal.ReadInt32(ptr, offset + 12);
                        short groupCount = Marshal.ReadInt16(ptr, offset + 38);
                        var lps = new List<int>();
                        for (int i = 0; i < groupCount; i++)
                        {
                            int gOff = offset + 40 + i * entrySize;
                            if (gOff + entrySize > offset + entryLen) break;
                            ulong mask = IntPtr.Size == 8 ? (ulong)Marshal.ReadInt64(ptr, gOff) : (uint)Marshal.ReadInt32(ptr, gOff);
                            short grp = Marshal.ReadInt16(ptr, gOff + IntPtr.Size);
                            if (grp == 0)
                            {
                                for (int b = 0; b < 64; b++) if ((mask & (1UL << b)) != 0) lps.Add(b);
                            }
                        }
                        // Widening through uint keeps a size with the top bit set positive.
                        caches.Add((lps, (uint)cacheSize));
                    }
                    offset += entryLen;
                }
            }
        }
        finally { if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr); }

        // Groups are numbered by their lowest LP, and a group with no group-0 processors sorts
        // last; caches starting at LP 8 and LP 0 become groups 1 and 0.
        var l3Groups = caches.OrderBy(c => c.LogicalProcessors.Count > 0 ? c.LogicalProcessors[0] : int.MaxValue)
                              .Select((c, i) => new CacheGroup(i, c.LogicalProcessors, c.Size))
                              .ToList();

        // ---- E-core detection ----
        byte maxClass = 0, minClass = 255;
        foreach (var c in cores)
        {
            var ec = c.EfficiencyClass;
            if (ec > maxClass) maxClass = ec;
            if (ec < minClass) minClass = ec;
        }
        // Hybrid needs at least two efficiency classes; then each core below the highest class is
        // an E-core, so with classes 0 and 1 the class-0 cores are marked.
        bool hasHybrid = cores.Count > 0 && maxClass > minClass;

        var coreInfos = new List<CoreInfo>();
        for (int i = 0; i < cores.Count; i++)
        {
            var (ec, lps) = cores[i];
            bool isE = hasHybrid && ec < maxClass;

            // Stays -1 when no L3 group shares an LP with the core.
            int l3Idx = -1;
            foreach (var group in l3Groups)
            {
                if (lps.Any(lp => group.LogicalProcessors.Contains(lp)))
                {
                    l3Idx = group.Index;
                    break;
                }
            }

            coreInfos.Add(new CoreInfo(i, lps, isE, l3Idx));
        }

        // The larger count wins, so an empty query still gives at least the runtime's count.
        int logical = Math.Max(Environment.ProcessorCount, logicalCount);
        int physical = cores.Count > 0 ? cores.Count : Environment.ProcessorCount;

        return new CpuTopology(cpuName, vendor, physical, logical, coreInfos, l3Groups);
    }

    private static IntPtr AllocateAndGetInfo(NativeMethods.LOGICAL_PROCESSOR_RELATIONSHIP relationship, out int length)
    {
        length = 0;
        // The first call, without a buffer, only reports the needed length; the second fills the
        // allocation. The caller frees the pointer; on failure it is freed here and length is 0.
        NativeMethods.GetLogicalProcessorInformationEx(relationship, IntPtr.Zero, ref length);
        if (length <= 0) return IntPtr.Zero;
        var p = Marshal.AllocHGlobal(length);
        if (!NativeMethods.GetLogicalProcessorInformationEx(relationship, p, ref length))
        {
            Marshal.FreeHGlobal(p);
            length = 0;
            return IntPtr.Zero;
        }
        return p;
    }

    private static (string CpuName, string Vendor) ReadProcessorRegistry()
    {
        string cpuName = "";
        string vendorId = "";

        try
        {
            // Reads only the first processor's key; any registry exception leaves both strings
            // empty.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (key != null)
            {
                cpuName = (key.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
                vendorId = (key.GetValue("VendorIdentifier") as string)?.Trim() ?? "";
            }
        }
        catch { }

        if (string.IsNullOrWhiteSpace(cpuName))
            cpuName = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown Processor";

        string vendor = "other";
        // AMD is tested first, on the vendor id or on "AMD" or "Ryzen" in the name; anything
        // matching neither is "other".
        if (vendorId.Contains("AMD", StringComparison.OrdinalIgnoreCase) || cpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase) || cpuName.Contains("Ryzen", StringComparison.OrdinalIgnoreCase)) vendor = "AMD";
        else if (vendorId.Contains("Intel", StringComparison.OrdinalIgnoreCase) || cpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase)) vendor = "Intel";

        return (cpuName, vendor);
    }
}
