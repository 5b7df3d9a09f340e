/*
 * Declares a seam listing displays and setting a named display's mode or HDR.
 */
namespace BeldaLin.Core.Abstractions;

using BeldaLin.Core.Models;

public interface IDisplayControl
{
    IReadOnlyList<DisplayInfo> ListDisplays();

    bool ApplyMode(string deviceName, DisplayMode mode);

    bool SetHdr(string deviceName, bool enabled);
}
