/*
 * Carries one bus card's header, device names and warning as read-only values set once at
 * construction, with nothing to refresh afterward.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta;
using System.Collections.Generic;

namespace BeldaLin.App.ViewModels.Beta
{
    /// <summary>One per-bus card: ROOT_HUB header, device names, hub-power warning.</summary>
    public sealed class UsbGroupVm
    {
        public UsbGroupVm(string header, IReadOnlyList<string> devices, string warning)
        {
            Header = header;
            Devices = devices;
            Warning = warning;
        }

        public string Header { get; }
        public IReadOnlyList<string> Devices { get; }
        public string Warning { get; }
        /// <summary>
        /// An empty or null warning hides the warning, so callers pass an empty string when the hub
        /// is fine.
        /// </summary>
        public bool HasWarning => !string.IsNullOrEmpty(Warning);
    }
}
