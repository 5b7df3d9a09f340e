/*
 * Lists the displays attached to the desktop, changes a display's mode and switches HDR.
 * ListDisplays walks the GDI adapters with EnumDisplayDevices and reads the current mode and all
 * available modes with EnumDisplaySettings. It then adds details from ActiveTargets, which queries
 * the active DisplayConfig paths and asks Windows for each path's GDI source name, monitor name
 * and advanced-colour bits. ApplyMode starts from the current DEVMODE and changes only the fields
 * it flags. SetHdr queries the targets again on every call, and no state is kept between calls.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IDisplayControl over user32: modes through EnumDisplaySettings and ChangeDisplaySettingsEx,
/// monitor names and HDR through the DisplayConfig API, matched to each GDI device name
/// ("\\.\DISPLAY1").
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealDisplayControl : IDisplayControl
{
    // ---- P/Invoke ----

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);

    /// <summary>
    /// Mode index EnumCurrentSettings (-1) reads the current mode, while 0, 1, 2 and so on step
    /// through the supported modes until the call returns false.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int modeIndex, ref DevMode mode);

    /// <summary>
    /// Returns a DISP_CHANGE code, where zero means success.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string device, ref DevMode mode, nint hwnd, uint flags, nint param);

    /// <summary>
    /// Supplies the counts used to size the arrays passed to QueryDisplayConfig.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] PathInfo[] paths,
        ref uint modeCount, [Out] ModeInfo[] modes, nint topology);

    /// <summary>
    /// The overloads share one entry point, and the header's Type and Size tell Windows which
    /// structure it was given.
    /// </summary>
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref SourceDeviceName info);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref TargetDeviceName info);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref AdvancedColorInfo info);
    [DllImport("user32.dll")] private static extern int DisplayConfigSetDeviceInfo(ref SetAdvancedColorState info);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        /// <summary>
        /// This must hold the struct size before each call, which is why NewDisplayDevice fills it
        /// in.
        /// </summary>
        public int Size;
        /// <summary>
        /// The fixed lengths are counted in characters and must match the native struct, or every
        /// field after them shifts.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>The display half of DEVMODEW, only the fields read or written here.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 220)]
    private struct DevMode
    {
        /// <summary>
        /// dmSize follows the 64-byte device name and two 2-byte version fields, so its offset is
        /// 64 + 2 + 2 = 68.
        /// </summary>
        [FieldOffset(68)] public ushort Size;
        [FieldOffset(72)] public uint Fields;
        [FieldOffset(84)] public uint Orientation;
        [FieldOffset(168)] public uint BitsPerPel;
        [FieldOffset(172)] public uint Width;
        [FieldOffset(176)] public uint Height;
        /// <summary>
        /// dmDisplayFlags sits at 180 between Height and Frequency and is not declared.
        /// </summary>
        [FieldOffset(184)] public uint Frequency;
    }

    /// <summary>
    /// Identifies an adapter, and is copied from a path into the request headers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid { public uint LowPart; public int HighPart; }

    /// <summary>DISPLAYCONFIG_PATH_INFO: only the source and target ids are read.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct PathInfo
    {
        [FieldOffset(0)] public Luid SourceAdapter;
        [FieldOffset(8)] public uint SourceId;
        /// <summary>
        /// The source half is an adapter (8), an id (4), a mode index (4) and flags (4), so the
        /// target half starts at byte 20.
        /// </summary>
        [FieldOffset(20)] public Luid TargetAdapter;
        [FieldOffset(28)] public uint TargetId;
    }

    /// <summary>DISPLAYCONFIG_MODE_INFO, never read; only its size matters.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct ModeInfo { public uint InfoType; }

    /// <summary>
    /// Type, Size, Adapter and Id make up a 20-byte header that must come first in each request
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoHeader { public uint Type; public int Size; public Luid Adapter; public uint Id; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SourceDeviceName
    {
        public DeviceInfoHeader Header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string GdiName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TargetDeviceName
    {
        public DeviceInfoHeader Header;
        /// <summary>
        /// These fields are kept only so FriendlyName and DevicePath land at their native offsets.
        /// </summary>
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string FriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DevicePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdvancedColorInfo
    {
        public DeviceInfoHeader Header;
        /// <summary>
        /// A bit field that is read with the colour constants below.
        /// </summary>
        public uint Value;
        public uint ColorEncoding;
        public uint BitsPerColorChannel;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SetAdvancedColorState { public DeviceInfoHeader Header; public uint Value; }

    /// <summary>
    /// Bits of DISPLAY_DEVICE.StateFlags.
    /// </summary>
    private const uint AttachedToDesktop = 0x1;
    private const uint PrimaryDevice = 0x4;
    private const uint MirroringDriver = 0x8;
    /// <summary>
    /// Asks for the monitor's interface path in DeviceId, which is the form ModelId splits.
    /// </summary>
    private const uint GetDeviceInterfaceName = 0x1;
    private const int EnumCurrentSettings = -1;
    /// <summary>
    /// DM_ bits tell ChangeDisplaySettingsEx which DEVMODE fields to apply.
    /// </summary>
    private const uint DmDisplayOrientation = 0x80;
    private const uint DmBitsPerPel = 0x40000;
    private const uint DmPelsWidth = 0x80000;
    private const uint DmPelsHeight = 0x100000;
    private const uint DmDisplayFrequency = 0x400000;
    private const uint CdsUpdateRegistry = 0x1;
    private const int DispChangeSuccessful = 0;
    private const uint QdcOnlyActivePaths = 0x2;
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// Request types placed in DeviceInfoHeader.Type.
    /// </summary>
    private const uint GetSourceName = 1;
    private const uint GetTargetName = 2;
    private const uint GetAdvancedColorInfo = 9;
    private const uint SetAdvancedColorStateType = 10;
    private const uint ColorSupported = 0x1;
    private const uint ColorEnabled = 0x2;
    private const uint WideColorEnforced = 0x4;
    private const uint ColorForceDisabled = 0x8;

    /// <summary>What DisplayConfig tells about the monitor on one active path.</summary>
    private sealed record Target(string GdiName, Luid Adapter, uint Id, string FriendlyName,
        string DevicePath, uint ConnectorInstance, bool HdrSupported, bool HdrEnabled);

    /// <summary>
    /// The displays attached to the desktop, mirroring drivers left out. A monitor DisplayConfig
    /// can't name keeps the name and path EnumDisplayDevices gives.
    /// </summary>
    public IReadOnlyList<DisplayInfo> ListDisplays()
    {
        // Targets are queried once per listing, not once per adapter.
        var targets = ActiveTargets();
        var list = new List<DisplayInfo>();
        var adapter = NewDisplayDevice();
        for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++)
        {
            var device = adapter.DeviceName;
            var flags = adapter.StateFlags;
            // Device name and flags are copied out first, and each call then gets a fresh struct
            // with Size filled in.
            adapter = NewDisplayDevice();
            if ((flags & AttachedToDesktop) == 0 || (flags & MirroringDriver) != 0) continue;

            // When the current mode can't be read, a default mode and orientation 0 are used
            // instead.
            var current = CurrentMode(device);
            var info = new DisplayInfo
            {
                DeviceName = device,
                IsPrimary = (flags & PrimaryDevice) != 0,
                CurrentMode = current ?? new DisplayMode(),
                AvailableModes = AvailableModes(device, current?.Orientation ?? 0)
            };
            var monitor = NewDisplayDevice();
            // Index 0 under an adapter is its first monitor.
            if (EnumDisplayDevices(device, 0, ref monitor, GetDeviceInterfaceName))
            {
                info.FriendlyName = monitor.DeviceString ?? string.Empty;
                info.MonitorDevicePath = monitor.DeviceId ?? string.Empty;
            }
            // Only the first target with a matching GDI name is used, compared without regard to
            // case.
            var target = targets.FirstOrDefault(t => string.Equals(t.GdiName, device, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                // The EDID name beats the generic "Generic PnP Monitor" text of the device list.
                if (!string.IsNullOrWhiteSpace(target.FriendlyName)) info.FriendlyName = target.FriendlyName;
                if (!string.IsNullOrWhiteSpace(target.DevicePath)) info.MonitorDevicePath = target.DevicePath;
                info.ConnectorInstance = target.ConnectorInstance;
                info.HdrSupported = target.HdrSupported;
                info.HdrEnabled = target.HdrEnabled;
            }
            // Computed from the final path, so a path from DisplayConfig takes precedence over the
            // one from the device list.
            info.MonitorId = ModelId(info.MonitorDevicePath);
            list.Add(info);
        }
        return list;
    }

    /// <summary>
    /// Sets resolution, refresh (when above zero), bit depth (when above zero) and orientation,
    /// saved to the registry so the mode outlives a sign-out.
    /// </summary>
    public bool ApplyMode(string deviceName, DisplayMode mode)
    {
        var dm = NewDevMode();
        // Starting from the current mode keeps the unflagged fields unchanged; if the current mode
        // can't be read, nothing is applied.
        if (!EnumDisplaySettings(deviceName, EnumCurrentSettings, ref dm)) return false;
        dm.Width = (uint)mode.Width;
        dm.Height = (uint)mode.Height;
        dm.Orientation = (uint)mode.Orientation;
        // Assigning Fields, rather than combining it with |=, drops any flags the current-mode
        // read left set.
        dm.Fields = DmPelsWidth | DmPelsHeight | DmDisplayOrientation;
        if (mode.RefreshHz > 0)
        {
            dm.Frequency = (uint)mode.RefreshHz;
            dm.Fields |= DmDisplayFrequency;
        }
        if (mode.BitsPerPixel > 0)
        {
            dm.BitsPerPel = (uint)mode.BitsPerPixel;
            dm.Fields |= DmBitsPerPel;
        }
        // Any code other than success, such as one asking for a restart, gives false.
        return ChangeDisplaySettingsEx(deviceName, ref dm, 0, CdsUpdateRegistry, 0) == DispChangeSuccessful;
    }

    /// <summary>
    /// Turns advanced colour (HDR) on or off on every monitor the device shows on. A monitor
    /// already in the asked state is left alone; false when none is found or Windows refuses.
    /// </summary>
    public bool SetHdr(string deviceName, bool enabled)
    {
        var found = false;
        // ok starts true, so a monitor already in the requested state counts as a success.
        var ok = true;
        foreach (var t in ActiveTargets())
        {
            if (!string.Equals(t.GdiName, deviceName, StringComparison.OrdinalIgnoreCase)) continue;
            found = true;
            if (t.HdrEnabled == enabled) continue;
            var state = new SetAdvancedColorState
            {
                Header = Header<SetAdvancedColorState>(SetAdvancedColorStateType, t.Adapter, t.Id),
                Value = enabled ? 1u : 0u
            };
            // With &=, a failure is remembered while the remaining monitors are still tried; for
            // example, one success and one failure give false.
            ok &= DisplayConfigSetDeviceInfo(ref state) == 0;
        }
        return found && ok;
    }

    private static DisplayMode? CurrentMode(string device)
    {
        var dm = NewDevMode();
        return EnumDisplaySettings(device, EnumCurrentSettings, ref dm)
            ? new DisplayMode((int)dm.Width, (int)dm.Height, (int)dm.Frequency, (int)dm.BitsPerPel, (int)dm.Orientation)
            : null;
    }

    /// <summary>
    /// Windows lists only the modes of the current orientation, so each takes it. Largest first,
    /// and the deepest colour first among modes that differ only in it.
    /// </summary>
    private static List<DisplayMode> AvailableModes(string device, int orientation)
    {
        var modes = new List<DisplayMode>();
        var dm = NewDevMode();
        // The same DEVMODE is reused at each index until Windows returns false past the last mode.
        for (var i = 0; EnumDisplaySettings(device, i, ref dm); i++)
        {
            // The orientation comes from the current mode, not from dm.
            modes.Add(new DisplayMode((int)dm.Width, (int)dm.Height, (int)dm.Frequency, (int)dm.BitsPerPel, orientation));
        }
        // Distinct drops repeats using DisplayMode's equality. The sort then puts 2560x1440@144
        // before 2560x1440@60, and both before 1920x1080.
        return modes.Distinct()
            .OrderByDescending(m => m.Width).ThenByDescending(m => m.Height)
            .ThenByDescending(m => m.RefreshHz).ThenByDescending(m => m.BitsPerPixel)
            .ToList();
    }

    /// <summary>
    /// The model part of a monitor path ("DEL40B6" in "\\?\DISPLAY#DEL40B6#5&amp;1a2b&amp;0&amp;UID4352#{...}"),
    /// shared by identical monitors; empty when the path has none.
    /// </summary>
    private static string ModelId(string devicePath)
    {
        // For the example path, the split gives four parts and part 1 is "DEL40B6"; an empty path
        // gives one part, and so an empty id.
        var parts = devicePath.Split('#');
        return parts.Length >= 3 ? parts[1] : string.Empty;
    }

    private static List<Target> ActiveTargets()
    {
        var list = new List<Target>();
        foreach (var p in ActivePaths())
        {
            // A path whose source name can't be read is skipped entirely, since the GDI name is
            // the only way to match it to a display.
            var source = new SourceDeviceName { Header = Header<SourceDeviceName>(GetSourceName, p.SourceAdapter, p.SourceId) };
            if (DisplayConfigGetDeviceInfo(ref source) != 0) continue;
            var name = new TargetDeviceName { Header = Header<TargetDeviceName>(GetTargetName, p.TargetAdapter, p.TargetId) };
            // A failed name query keeps the target but leaves its name, path and connector empty.
            var named = DisplayConfigGetDeviceInfo(ref name) == 0;
            var color = new AdvancedColorInfo { Header = Header<AdvancedColorInfo>(GetAdvancedColorInfo, p.TargetAdapter, p.TargetId) };
            // Windows before advanced colour answers with an error: no HDR then.
            var bits = DisplayConfigGetDeviceInfo(ref color) == 0 ? color.Value : 0;
            // For example, bits 0x3 give supported and enabled, 0x7 gives supported but not
            // enabled, and 0x9 gives not supported.
            list.Add(new Target(
                source.GdiName ?? string.Empty, p.TargetAdapter, p.TargetId,
                named ? name.FriendlyName ?? string.Empty : string.Empty,
                named ? name.DevicePath ?? string.Empty : string.Empty,
                named ? name.ConnectorInstance : 0,
                HdrSupported: (bits & ColorSupported) != 0 && (bits & ColorForceDisabled) == 0,
                // Advanced colour forced on for an SDR panel (wide colour enforced) is not HDR.
                HdrEnabled: (bits & ColorEnabled) != 0 && (bits & WideColorEnforced) == 0));
        }
        return list;
    }

    /// <summary>
    /// The active paths; asked again when the layout changed between the size query and the
    /// query itself.
    /// </summary>
    private static PathInfo[] ActivePaths()
    {
        // The query is tried at most three times.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // If the size query fails, the loop ends and an empty array is returned.
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out var pathCount, out var modeCount) != 0) break;
            var paths = new PathInfo[pathCount];
            var modes = new ModeInfo[modeCount];
            var result = QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, 0);
            // Windows can fill fewer paths than it sized for, so the array is cut to the count it
            // returns.
            if (result == 0) return paths[..(int)pathCount];
            // Only a buffer-size error leads to another try; any other error gives an empty array.
            if (result != ErrorInsufficientBuffer) break;
        }
        return [];
    }

    /// <summary>
    /// Size is that of the enclosing struct T, which is how Windows checks the request type against
    /// the struct it was given.
    /// </summary>
    private static DeviceInfoHeader Header<T>(uint type, Luid adapter, uint id) where T : struct =>
        new() { Type = type, Size = Marshal.SizeOf<T>(), Adapter = adapter, Id = id };

    private static DisplayDevice NewDisplayDevice() => new() { Size = Marshal.SizeOf<DisplayDevice>() };

    /// <summary>
    /// dmSize is set to the declared 220 bytes, the size of DEVMODEW.
    /// </summary>
    private static DevMode NewDevMode() => new() { Size = (ushort)Marshal.SizeOf<DevMode>() };
}
