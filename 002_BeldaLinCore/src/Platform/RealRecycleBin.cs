using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IRecycleBin over shell32's SHQueryRecycleBin and SHEmptyRecycleBin, for all drives at once.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealRecycleBin : IRecycleBin
{
    private const uint SHERB_NOCONFIRMATION = 0x1, SHERB_NOPROGRESSUI = 0x2, SHERB_NOSOUND = 0x4;

    /// <summary>SHQUERYRBINFO in its 64-bit layout (natural alignment).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ShQueryRbInfo
    {
        public uint cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? rootPath, ref ShQueryRbInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? rootPath, uint flags);

    public (long SizeBytes, long ItemCount)? Query()
    {
        var info = new ShQueryRbInfo { cbSize = (uint)Marshal.SizeOf<ShQueryRbInfo>() };
        return SHQueryRecycleBin(null, ref info) >= 0 ? (info.i64Size, info.i64NumItems) : null;
    }

    /// <summary>An already empty bin makes SHEmptyRecycleBin fail; that counts as emptied.</summary>
    public bool Empty() =>
        SHEmptyRecycleBin(0, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND) >= 0
        || Query() is { ItemCount: 0 };
}
