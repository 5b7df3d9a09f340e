using System.Buffers.Binary;

namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// FPS from RivaTuner Statistics Server's shared memory, when the user runs it: read only, never
/// written. Each app entry holds its PID, name and the frames counted between two tick times;
/// the game's entry (or, with no game PIDs, the most recently updated one) gives the FPS.
/// </summary>
public sealed class RtssFpsSource : IMonitoringSource
{
    /// <summary>'RTSS' as the header's little-endian DWORD.</summary>
    private const uint Signature = 0x52545353;
    private const uint MinVersion = 0x00020000;
    private const int HeaderSize = 20;
    // Offsets inside one app entry: PID at 0, name[260] at 4, flags, then time0, time1, frames.
    private const int Time0Offset = 268, Time1Offset = 272, FramesOffset = 276;

    private readonly IRtssMemory _memory;
    private readonly Func<IReadOnlyCollection<int>>? _gamePids;

    public RtssFpsSource(IRtssMemory memory, Func<IReadOnlyCollection<int>>? gamePids = null)
    {
        _memory = memory;
        _gamePids = gamePids;
    }

    public string Name => "RTSS";

    public bool TryRead(out SensorReadings readings)
    {
        readings = SensorReadings.Empty;
        var fps = ReadFps(_memory.ReadAll(), _gamePids?.Invoke());
        if (fps is null) return false;
        readings = new SensorReadings(Fps: fps, Source: Name);
        return true;
    }

    private static double? ReadFps(byte[] mem, IReadOnlyCollection<int>? gamePids)
    {
        if (mem.Length < HeaderSize || U32(mem, 0) != Signature || U32(mem, 4) < MinVersion) return null;
        long entrySize = U32(mem, 8), offset = U32(mem, 12), count = U32(mem, 16);
        if (entrySize < FramesOffset + 4) return null;
        bool byGame = gamePids is { Count: > 0 };
        double? best = null;
        uint bestTime = 0;
        for (long i = 0; i < count; i++)
        {
            long at = offset + i * entrySize;
            if (at + entrySize > mem.Length) break;
            int e = (int)at;
            int pid = (int)U32(mem, e);
            if (pid == 0 || (byGame && !gamePids!.Contains(pid))) continue;
            uint t0 = U32(mem, e + Time0Offset), t1 = U32(mem, e + Time1Offset), frames = U32(mem, e + FramesOffset);
            // time0 == time1 means RTSS has not closed its first averaging period yet.
            if (t1 <= t0 || (best is not null && t1 < bestTime)) continue;
            best = 1000.0 * frames / (t1 - t0);
            bestTime = t1;
        }
        return best;
    }

    private static uint U32(byte[] mem, int at) => BinaryPrimitives.ReadUInt32LittleEndian(mem.AsSpan(at, 4));
}
