/*
 * Mutable models for a monitor and its video modes, where DisplayMode compares by value over all
 * five of its fields, so modes can be matched or deduplicated in lists and hash sets.
 */
namespace BeldaLin.Core.Models;

public class DisplayMode : IEquatable<DisplayMode>
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int RefreshHz { get; set; }
    public int BitsPerPixel { get; set; } = 32;
    public int Orientation { get; set; } = 0;

    public DisplayMode() { }

    public DisplayMode(int width, int height, int refreshHz, int bitsPerPixel = 32, int orientation = 0)
    {
        Width = width;
        Height = height;
        RefreshHz = refreshHz;
        BitsPerPixel = bitsPerPixel;
        Orientation = orientation;
    }

    /// <summary>
    /// The text leaves out bit depth and orientation, so two modes that print alike can still be
    /// unequal, e.g. 1920 x 1080 @ 60Hz at 32 and at 16 bits per pixel.
    /// </summary>
    public override string ToString() => $"{Width} x {Height} @ {RefreshHz}Hz";

    public bool Equals(DisplayMode? other)
    {
        if (other == null) return false;
        return Width == other.Width && Height == other.Height && 
               RefreshHz == other.RefreshHz && BitsPerPixel == other.BitsPerPixel && 
               Orientation == other.Orientation;
    }

    public override bool Equals(object? obj) => Equals(obj as DisplayMode);

    /// <summary>
    /// Hashes the same five fields Equals compares, keeping equal modes in one bucket; changing a
    /// property after adding a mode to a hash set changes its hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Width, Height, RefreshHz, BitsPerPixel, Orientation);
}

public class DisplayInfo
{
    public string DeviceName { get; set; } = string.Empty;
    public uint ConnectorInstance { get; set; }
    public string FriendlyName { get; set; } = string.Empty;
    public string MonitorId { get; set; } = string.Empty;
    public string MonitorDevicePath { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an all-zero mode with 32 bits per pixel rather than null.
    /// </summary>
    public DisplayMode CurrentMode { get; set; } = new();
    public bool IsPrimary { get; set; }
    public List<DisplayMode> AvailableModes { get; set; } = [];
    public bool HdrSupported { get; set; }
    public bool HdrEnabled { get; set; }
}
