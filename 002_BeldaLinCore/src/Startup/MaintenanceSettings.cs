/*
 * Plain settings holder: an enabled flag, the last run time in UTC, a browser-cache flag and a
 * summary text.
 */
using System;

namespace BeldaLin.Core.Startup
{
    public class MaintenanceSettings
    {
        public bool IsEnabled { get; set; } = false;
        public DateTime? LastRunUtc { get; set; } = null;
        public bool IncludeBrowserCache { get; set; } = false;
        public string? LastSummary { get; set; } = null;
    }
}
