using BeldaLin.Core.Models;

namespace BeldaLin.Core.GameMode;

/// <summary>The displays Game Mode (or a saved display profile) switches, and whether it does.</summary>
public class DisplayProfile
{
    public bool Enabled { get; set; }
    public List<DisplayTarget> Displays { get; set; } = new();
}

/// <summary>One monitor's wanted mode and HDR state; a null Hdr leaves HDR alone.</summary>
public class DisplayTarget
{
    public string DeviceName { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string MonitorId { get; set; } = string.Empty;
    public DisplayMode Mode { get; set; } = new();
    public bool? Hdr { get; set; }
}

/// <summary>A monitor's mode and HDR state before a change, with what identifies the monitor.</summary>
public class DisplayModeState
{
    public string DeviceName { get; set; } = string.Empty;
    public string MonitorId { get; set; } = string.Empty;
    public string MonitorDevicePath { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public uint ConnectorInstance { get; set; }
    public DisplayMode Mode { get; set; } = new();
    public bool? Hdr { get; set; }
}
