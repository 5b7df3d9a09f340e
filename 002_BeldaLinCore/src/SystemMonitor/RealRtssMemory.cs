using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;

namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// RTSS's shared memory "RTSSSharedMemoryV2", opened read only through a memory-mapped file.
/// Empty when RTSS isn't running.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealRtssMemory : IRtssMemory
{
    public const string MapName = "RTSSSharedMemoryV2";

    public byte[] ReadAll()
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
            using var view = map.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
            var bytes = new byte[view.Length];
            view.ReadExactly(bytes);
            return bytes;
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }
}
