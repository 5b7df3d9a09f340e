/*
 * Classifies USB devices and flags parent nodes where gaming input devices share a connection with
 * high-bandwidth devices. Audit fetches raw devices through IUsbTopologyQuery; if the query fails,
 * it logs the error and carries on with an empty list. Analyze classifies each device with
 * ClassifyDevice, then groups the devices by ParentId without regard to case. ClassifyDevice runs
 * its checks in a fixed order: infrastructure, then high-bandwidth, then gaming input. The first
 * match wins, so that order decides how a device matching several rules is classified. A group is
 * marked as a conflict when it contains at least one gaming device and at least one high-bandwidth
 * device, and HasConflict is true when any group is marked. The static members work on supplied
 * data alone, so they can be called without a query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta
{
    /// <summary>
    /// Immutable representation of the USB topology audit result.
    /// </summary>
    public record UsbAuditResult(
        IReadOnlyList<UsbHubGroup> HubGroups,
        IReadOnlyList<UsbHubGroup> ConflictingHubs,
        bool HasConflict
    );

    /// <summary>
    /// Core service that queries the physical USB device topology, identifies root hubs ("controllers"),
    /// and detects shared-controller conflicts between high-priority gaming input devices and high-bandwidth devices.
    /// </summary>
    public class UsbTopologyAuditorService
    {
        /// <summary>
        /// Required; the constructor throws ArgumentNullException when it is null.
        /// </summary>
        private readonly IUsbTopologyQuery _query;
        /// <summary>
        /// Optional; when it is null, query failures are not logged anywhere.
        /// </summary>
        private readonly ILogSink? _log;

        public UsbTopologyAuditorService(IUsbTopologyQuery query, ILogSink? log = null)
        {
            _query = query ?? throw new ArgumentNullException(nameof(query));
            _log = log;
        }

        /// <summary>
        /// Synchronously queries physical devices, groups them by root controller, and detects bandwidth/polling conflicts.
        /// </summary>
        public UsbAuditResult Audit()
        {
            IReadOnlyList<UsbRawDevice> rawDevices;
            try
            {
                // Any exception from the query is caught below, so Audit itself does not throw for
                // query failures.
                rawDevices = _query.GetUsbDevices();
            }
            catch (Exception ex)
            {
                _log?.Log("Error", $"Failed to query USB topology: {ex.Message}");
                // With no devices, Analyze returns empty lists and HasConflict false.
                rawDevices = Array.Empty<UsbRawDevice>();
            }

            return Analyze(rawDevices);
        }

        /// <summary>
        /// Asynchronously queries physical devices, groups them by root controller, and detects bandwidth/polling conflicts.
        /// </summary>
        public Task<UsbAuditResult> AuditAsync(CancellationToken cancellationToken = default)
        {
            // The token is only passed to Task.Run and is not observed inside Audit, so an audit
            // that has already started runs to completion.
            return Task.Run(Audit, cancellationToken);
        }

        /// <summary>
        /// Classifies a physical USB device into Hub, GamingInput, HighBandwidth, or Other.
        /// </summary>
        public static UsbDeviceClassification ClassifyDevice(UsbRawDevice raw, out string reason)
        {
            // Null fields become empty strings so that the Contains and Equals checks further down
            // never receive null.
            var name = raw.Name ?? string.Empty;
            var pnpClass = raw.PnpClass ?? string.Empty;
            var service = raw.Service ?? string.Empty;
            var deviceId = raw.DeviceId ?? string.Empty;

            // 1. Root Hub / USB Controller / Hub check
            if (IsHubOrInfrastructure(name, pnpClass, service, deviceId))
            {
                reason = "USB infrastructure (hub or host controller)";
                // Hubs, controllers and composite parents are always classified as Other, so they
                // never take part in a conflict.
                return UsbDeviceClassification.Other;
            }

            // 2. High Bandwidth Devices (Cameras, Capture Cards, Audio, Storage)
            if (IsHighBandwidth(name, pnpClass, service, deviceId, out string hbReason))
            {
                reason = hbReason;
                return UsbDeviceClassification.HighBandwidth;
            }

            // 3. Gaming Input Devices (Mice, Keyboards, Controllers, receivers)
            if (IsGamingInput(name, pnpClass, service, deviceId, out string giReason))
            {
                reason = giReason;
                return UsbDeviceClassification.GamingInput;
            }

            reason = "General USB device";
            return UsbDeviceClassification.Other;
        }

        /// <summary>
        /// Core grouping logic. Groups devices by ParentId and detects conflicts.
        /// </summary>
        public static UsbAuditResult Analyze(IEnumerable<UsbRawDevice> rawDevices)
        {
            var analyzedDevices = new List<UsbDeviceRecord>();

            // 1. Classify all devices
            foreach (var raw in rawDevices)
            {
                var classification = ClassifyDevice(raw, out string reason);
                // The reason string is kept alongside the classification for display and does not
                // affect grouping.
                analyzedDevices.Add(new UsbDeviceRecord(raw, classification, reason));
            }

            // 2. Group by Controller/ParentId
            var hubGroups = new List<UsbHubGroup>();
            var conflictingHubs = new List<UsbHubGroup>();

            // Devices whose ParentId values differ only in case form one group, and the group key
            // is the first spelling encountered.
            var grouped = analyzedDevices.GroupBy(d => d.RawDevice.ParentId, StringComparer.OrdinalIgnoreCase);

            foreach (var group in grouped)
            {
                var parentId = group.Key;
                var devicesInGroup = group.ToList();

                var gamingDevices = devicesInGroup.Where(d => d.Classification == UsbDeviceClassification.GamingInput).ToList();
                var highBandwidthDevices = devicesInGroup.Where(d => d.Classification == UsbDeviceClassification.HighBandwidth).ToList();

                // Both kinds must be present: a hub holding only mice and keyboards, or only
                // cameras, is not a conflict.
                bool hasConflict = gamingDevices.Count > 0 && highBandwidthDevices.Count > 0;
                string? conflictDesc = null;

                if (hasConflict)
                {
                    // Every matching device is listed by name, each wrapped in single quotes, and
                    // the names are joined with commas.
                    var gamingNames = string.Join(", ", gamingDevices.Select(d => $"'{d.RawDevice.Name}'"));
                    var hbNames = string.Join(", ", highBandwidthDevices.Select(d => $"'{d.RawDevice.Name}'"));

                    conflictDesc = 
                        $"Gaming input ({gamingNames}) and high-bandwidth device ({hbNames}) share controller/root hub '{parentId}' and may compete for bandwidth. " +
                        $"For optimal polling stability and minimal latency, consider moving the gaming dongle or high-bandwidth device to a different controller's ports.";
                }

                // The label is currently the raw ParentId and is not turned into a friendlier
                // name.
                string friendlyLabel = parentId;
                var hubGroup = new UsbHubGroup(parentId, friendlyLabel, devicesInGroup, gamingDevices, highBandwidthDevices, hasConflict, conflictDesc);
                hubGroups.Add(hubGroup);

                if (hasConflict)
                {
                    // The same UsbHubGroup instance appears in both lists, so ConflictingHubs is a
                    // subset of HubGroups.
                    conflictingHubs.Add(hubGroup);
                }
            }

            // HasConflict is derived only from whether any group was marked.
            return new UsbAuditResult(hubGroups, conflictingHubs, conflictingHubs.Count > 0);
        }

        private static bool IsHubOrInfrastructure(string name, string pnpClass, string service, string deviceId)
        {
            // Name matches are substring checks without regard to case, so any name containing
            // "Root Hub" qualifies.
            if (name.Contains("Root Hub", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Host Controller", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Generic USB Hub", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Generic SuperSpeed USB Hub", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("USB Composite Device", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Service names must match exactly (ignoring case), not as substrings.
            if (string.Equals(service, "usbhub", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(service, "usbhub3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(service, "usbccgp", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A root hub is also recognized from its device ID prefix alone, whatever its name or
            // service.
            if (deviceId.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        private static bool IsHighBandwidth(string name, string pnpClass, string service, string deviceId, out string reason)
        {
            // Image class (Webcams)
            if (string.Equals(pnpClass, "Camera", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(pnpClass, "Image", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Camera / Video imaging device";
                return true;
            }

            // Storage
            if (string.Equals(pnpClass, "DiskDrive", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(pnpClass, "Volume", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Mass storage disk or volume";
                return true;
            }

            // Services
            if (string.Equals(service, "usbvideo", StringComparison.OrdinalIgnoreCase))
            {
                reason = "USB video capture / streaming device";
                return true;
            }
            if (string.Equals(service, "usbaudio", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(service, "usbaudio2", StringComparison.OrdinalIgnoreCase))
            {
                reason = "USB audio interface or microphone";
                return true;
            }
            if (string.Equals(service, "usbstor", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(service, "uas", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(service, "disk", StringComparison.OrdinalIgnoreCase))
            {
                reason = "USB mass storage device";
                return true;
            }

            // Keyword checks for video, audio/capture, and storage devices
            var highBandwidthNames = new[] { "webcam", "camera", "cam link", "brio", "c920", "c922", "facecam", "streamcam", "kiyo" };
            // Name keywords are substring matches, so any name containing "cam" plus " link" such
            // as "Cam Link 4K" matches.
            if (highBandwidthNames.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                reason = "Webcam or capture video source";
                return true;
            }

            var audioCaptureNames = new[] { "audio", "microphone", "mic", "headset", "dac", "soundcard", "scarlett", "yeti", "quadcast", "rode", "elgato wave", "capture card", "game capture", "avermedia", "hd60" };
            // Audio and capture keywords are ignored for Keyboard and Mouse classes, so a keyboard
            // whose name contains "audio" can still be classified as gaming input.
            if (!string.Equals(pnpClass, "Keyboard", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(pnpClass, "Mouse", StringComparison.OrdinalIgnoreCase) &&
                audioCaptureNames.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                reason = "USB audio or capture device";
                return true;
            }

            var storageNames = new[] { "mass storage", "flash drive", "thumb drive", "external usb", "portable ssd", "sandisk ultra" };
            if (storageNames.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                reason = "USB mass storage device";
                return true;
            }

            // On false the reason is empty; ClassifyDevice only uses it after a true result.
            reason = string.Empty;
            return false;
        }

        private static bool IsGamingInput(string name, string pnpClass, string service, string deviceId, out string reason)
        {
            // HID class = mouse, keyboard, gamepad
            if (string.Equals(pnpClass, "Keyboard", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Keyboard input device";
                return true;
            }
            if (string.Equals(pnpClass, "Mouse", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Mouse input device";
                return true;
            }

            // These services count as gaming input whatever the device name.
            if (string.Equals(service, "kbdhid", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(service, "mouhid", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(service, "xusb22", StringComparison.OrdinalIgnoreCase) || // Microsoft Xbox 360 USB Controller
                string.Equals(service, "xboxgip", StringComparison.OrdinalIgnoreCase)) // Xbox One / Series Controller
            {
                reason = "Gaming controller or HID driver";
                return true;
            }

            var gamingKeywords = new[] { "mouse", "keyboard", "gamepad", "joystick", "controller" };
            // Any name containing one of these words counts, including one containing "controller"
            // that was not already treated as a host controller.
            if (gamingKeywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                reason = "Gaming input device";
                return true;
            }

            // Wireless dongle detection
            var wirelessKeywords = new[] { "wireless receiver", "transceiver", "lightspeed", "hyperspeed", "dongle", "wireless adapter" };
            if (wirelessKeywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                reason = "Wireless gaming receiver/dongle";
                return true;
            }

            // Gaming brand detection
            var brandKeywords = new[] { "logitech", "razer", "scuf", "xbox", "steelseries", "wooting", "corsair", "hyperx", "zowie", "roccat", "glorious" };
            // A brand name alone is not enough: the device must also be HIDClass, use hidusb, or
            // have "gaming" or "wireless" in its name. For example, a HIDClass device named "Razer
            // Receiver" passes.
            if (brandKeywords.Any(b => name.Contains(b, StringComparison.OrdinalIgnoreCase)))
            {
                // Ensure it's not a generic composite device showing up under the brand name
                if (string.Equals(pnpClass, "HIDClass", StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(service, "hidusb", StringComparison.OrdinalIgnoreCase) || 
                    name.Contains("gaming", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("wireless", StringComparison.OrdinalIgnoreCase))
                {
                    reason = "Branded gaming peripheral or dongle";
                    return true;
                }
            }

            // Generic HID devices are often classified as gaming input
            if (string.Equals(pnpClass, "HIDClass", StringComparison.OrdinalIgnoreCase) && 
                string.Equals(service, "hidusb", StringComparison.OrdinalIgnoreCase))
            {
                reason = "HID input device";
                return true;
            }

            // Devices that match nothing here are classified by the caller as "General USB device"
            // Other.
            reason = string.Empty;
            return false;
        }
    }
}
