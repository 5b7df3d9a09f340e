using System;

namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Snapshot of physical memory state. TotalBytes is stable (hardware),
/// AvailableBytes reflects current pressure.
/// </summary>
public record MemoryStatus(UInt64 TotalBytes, UInt64 AvailableBytes);
