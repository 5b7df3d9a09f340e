using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.GameMode;

/// <summary>The display control when none is given: no displays, and every change refused.</summary>
public sealed class NullDisplayControl : IDisplayControl
{
    public IReadOnlyList<DisplayInfo> ListDisplays() => Array.Empty<DisplayInfo>();

    public bool ApplyMode(string deviceName, DisplayMode mode) => false;

    public bool SetHdr(string deviceName, bool enabled) => false;
}
