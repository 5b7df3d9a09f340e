using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BeldaLin.Core.Beta.Interop;

/// <summary>
/// A session over NVIDIA's nvml.dll for the GPUs' board power. Without the library (no NVIDIA
/// driver) <see cref="TryOpen"/> gives null, so there are no GPU watts.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NvmlSession : IDisposable
{
    private const int NvmlSuccess = 0;

    [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")] private static extern int NvmlInit();
    [DllImport("nvml.dll", EntryPoint = "nvmlShutdown")] private static extern int NvmlShutdown();
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCount_v2")] private static extern int NvmlDeviceGetCount(out uint count);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")] private static extern int NvmlDeviceGetHandleByIndex(uint index, out nint device);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerUsage")] private static extern int NvmlDeviceGetPowerUsage(nint device, out uint milliwatts);

    private readonly nint[] _devices;
    private bool _disposed;

    private NvmlSession(nint[] devices) => _devices = devices;

    /// <summary>A session over every NVIDIA GPU, or null when NVML or a GPU is missing.</summary>
    public static NvmlSession? TryOpen()
    {
        try
        {
            if (NvmlInit() != NvmlSuccess) return null;
            var devices = new List<nint>();
            if (NvmlDeviceGetCount(out uint count) == NvmlSuccess)
            {
                for (uint i = 0; i < count; i++)
                    if (NvmlDeviceGetHandleByIndex(i, out nint device) == NvmlSuccess) devices.Add(device);
            }
            if (devices.Count > 0) return new NvmlSession(devices.ToArray());
            NvmlShutdown();
            return null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }

    /// <summary>The summed board power of the GPUs in watts; null when none reports it.</summary>
    public double? ReadWatts()
    {
        if (_disposed) return null;
        double sum = 0;
        bool any = false;
        foreach (nint device in _devices)
        {
            if (NvmlDeviceGetPowerUsage(device, out uint milliwatts) != NvmlSuccess) continue;
            sum += milliwatts / 1000.0;
            any = true;
        }
        return any ? sum : null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        NvmlShutdown();
    }
}
