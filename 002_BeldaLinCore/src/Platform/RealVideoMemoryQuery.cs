using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using Vortice.DXGI;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IVideoMemoryQuery over DXGI: the hardware adapter with the most dedicated memory is the one
/// games run on, and IDXGIAdapter3.QueryVideoMemoryInfo gives its local budget and usage.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealVideoMemoryQuery : IVideoMemoryQuery
{
    public VideoMemoryStatus? GetPrimaryGamingAdapter()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            IDXGIAdapter1? best = null;
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                var desc = adapter.Description1;
                // The Basic Render Driver and other software adapters are never the gaming GPU.
                if ((desc.Flags & AdapterFlags.Software) != 0
                    || (best != null && desc.DedicatedVideoMemory <= best.Description1.DedicatedVideoMemory))
                {
                    adapter.Dispose();
                    continue;
                }
                best?.Dispose();
                best = adapter;
            }
            if (best == null) return null;

            using (best)
            {
                var desc = best.Description1;
                ulong budget = 0, usage = 0;
                using (var adapter3 = best.QueryInterfaceOrNull<IDXGIAdapter3>())
                {
                    if (adapter3 != null)
                    {
                        var info = adapter3.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local);
                        budget = info.Budget;
                        usage = info.CurrentUsage;
                    }
                }
                ulong dedicated = desc.DedicatedVideoMemory;
                // Without a budget (pre-Windows 10 drivers) the dedicated size stands in for it.
                var limit = budget > 0 ? budget : dedicated;
                return new VideoMemoryStatus(desc.Description.Trim(), dedicated, budget, usage,
                    limit > usage ? limit - usage : 0);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
}
