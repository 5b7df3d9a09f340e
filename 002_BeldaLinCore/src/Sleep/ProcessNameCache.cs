/*
 * Resolves a pid to its executable name from a process snapshot, keeping only the last successful
 * pid and name pair so repeat lookups for that pid skip the snapshot call.
 */
using System;
using System.Linq;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Sleep;

public sealed class ProcessNameCache
{
    private readonly Func<System.Collections.Generic.IReadOnlyList<BeldaLin.Core.Abstractions.ProcSnap>> _snapshot;
    private int _pid;
    private string _name = "";

    public ProcessNameCache(Func<System.Collections.Generic.IReadOnlyList<BeldaLin.Core.Abstractions.ProcSnap>> snapshot)
        => _snapshot = snapshot;

    public string? Resolve(int pid)
    {
        if (pid == _pid && _name.Length > 0) return _name;
        var exe = _snapshot().FirstOrDefault(p => p.Pid == pid)?.ExeName;
        // An unknown pid or empty name returns null and leaves the cached pair unchanged.
        if (string.IsNullOrEmpty(exe)) return null;
        _pid = pid; _name = exe; return exe;
    }
}
