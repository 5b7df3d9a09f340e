/*
 * Keeps displays in a list and changes their mode or HDR state in place when asked, refusing
 * unknown devices.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeDisplayControl : IDisplayControl
{
    public List<DisplayInfo> Displays { get; } = new();
    public IReadOnlyList<DisplayInfo> ListDisplays() => Displays;

    /// <summary>
    /// The device name must match exactly and the mode must be one of the display's AvailableModes;
    /// otherwise nothing changes and false is returned.
    /// </summary>
    public bool ApplyMode(string deviceName, DisplayMode mode)
    {
        var display = Displays.FirstOrDefault(d => d.DeviceName == deviceName);
        if (display is null || !display.AvailableModes.Contains(mode)) return false;
        display.CurrentMode = mode;
        return true;
    }

    /// <summary>
    /// HDR can only be switched on displays whose HdrSupported is set.
    /// </summary>
    public bool SetHdr(string deviceName, bool enabled)
    {
        var display = Displays.FirstOrDefault(d => d.DeviceName == deviceName);
        if (display is null || !display.HdrSupported) return false;
        display.HdrEnabled = enabled;
        return true;
    }
}
