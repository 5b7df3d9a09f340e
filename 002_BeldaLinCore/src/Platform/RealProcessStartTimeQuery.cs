using BeldaLin.Core.Abstractions;
using System;
using System.Diagnostics;

namespace BeldaLin.Core.Platform
{
    // IProcessStartTimeQuery backed by the real OS: the shared process snapshot
    // confirms the PID belongs to the hub's image, then
    // Process.GetProcessById(pid).StartTime gives its start instant.
    public class RealProcessStartTimeQuery : IProcessStartTimeQuery
    {
        public const string WatcherImageName = "BeldaLin.exe";

        private readonly IProcessSnapshot _snapshot;

        public RealProcessStartTimeQuery(IProcessSnapshot snapshot)
        {
            _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        }

        public DateTime? GetStartTimeUtc(int pid)
        {
            try
            {
                // Verify the PID still belongs to the watcher image before trusting its
                // start-time: the process may have died and the OS recycled its PID, and a
                // blind GetProcessById(pid) would then hand back a different process's start-time.
                bool ownedByWatcher = false;
                // Only the first snapshot entry with this PID counts; a PID absent from the
                // snapshot leaves ownedByWatcher false.
                foreach (var snap in _snapshot.Snapshot())
                {
                    if (snap.Pid == pid)
                    {
                        // The image-name match ignores case, so "beldalin.exe" also counts.
                        ownedByWatcher = string.Equals(snap.ExeName, WatcherImageName, StringComparison.OrdinalIgnoreCase);
                        break;
                    }
                }
                if (!ownedByWatcher) return null;

                // The process can still exit between the snapshot and this call; the catch turns
                // that into null.
                using var proc = Process.GetProcessById(pid);
                // StartTime is local time, so it is converted to UTC to match the method's
                // contract.
                return proc.StartTime.ToUniversalTime();
            }
            catch
            {
                return null;
            }
        }
    }
}
