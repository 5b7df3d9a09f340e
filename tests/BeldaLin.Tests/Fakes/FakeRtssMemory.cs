using BeldaLin.Core.SystemMonitor;

namespace BeldaLin.Tests.Fakes;

/// <summary>RTSS shared memory as bytes; empty while RTSS isn't running.</summary>
public sealed class FakeRtssMemory : IRtssMemory
{
    public byte[] Bytes { get; set; } = Array.Empty<byte>();
    public byte[] ReadAll() => Bytes;
}
