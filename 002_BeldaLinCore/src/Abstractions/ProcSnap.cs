using System;

namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Snapshot-time process identity tuple: Pid, parent Pid, executable name and start time.
/// Immutable record, so several scans can share the same snapshot without aliasing concerns.
/// StartTime is nullable for when the platform cannot populate it.
/// </summary>
public record ProcSnap(
    int Pid,
    int ParentPid,
    string ExeName,
    DateTime? StartTime = null);
