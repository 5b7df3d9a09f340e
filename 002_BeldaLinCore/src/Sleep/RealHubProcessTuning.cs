/*
 * Lowers the hub process's priority while a game sleeps, restores it on waking, and trims its
 * memory shortly after; failures in both are swallowed.
 */
using System.Diagnostics;
using System.Runtime;

namespace BeldaLin.Core.Sleep;

public sealed class RealHubProcessTuning : IHubProcessTuning
{
    /// <summary>
    /// Priority seen before the first rest call; ??= keeps that first value across repeated rest
    /// calls, and null means there is nothing to restore.
    /// </summary>
    private ProcessPriorityClass? _original;

    [System.Runtime.InteropServices.DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(nint process);

    public void SetRestPriority(bool rest)
    {
        try
        {
            using var me = Process.GetCurrentProcess();
            if (rest)
            {
                _original ??= me.PriorityClass;
                // A class that is already lower, such as Idle, is kept rather than raised to
                // BelowNormal.
                if (me.PriorityClass is not (ProcessPriorityClass.BelowNormal or ProcessPriorityClass.Idle))
                {
                    me.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
            }
            else if (_original is { } original)
            {
                me.PriorityClass = original;
                _original = null;
            }
        }
        catch { /* priority changes are a nicety during sleep */ }
    }

    public void TrimMemory()
    {
        // Returns at once; the trim runs on the thread pool 1.5 seconds later.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500).ConfigureAwait(false);
            TrimNow();
        });
    }

    private static void TrimNow()
    {
        try
        {
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            // This setting covers only the next full blocking collection, so the following
            // GC.Collect compacts the large object heap once.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            using var me = Process.GetCurrentProcess();
            EmptyWorkingSet(me.Handle);
        }
        catch { /* best effort during sleep */ }
    }
}
