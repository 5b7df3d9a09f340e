/*
 * Immutable snapshot of one process: its ids and parent, path, optional start time, resource use,
 * and publisher and product details.
 */
using System;

namespace BeldaLin.Core.Models;

public record RunningProcess(
    int Pid,
    int ParentPid,
    string Name,
    string Path,
    DateTime? StartTime,
    double MemoryMB,
    int Threads,
    double CpuPercent,
    string Publisher,
    string Product
);
