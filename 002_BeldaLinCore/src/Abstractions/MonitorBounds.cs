using System;

namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Screen-space bounds and metadata for a single display.
/// </summary>
/// <param name="Id">Identifier for the display.</param>
/// <param name="X">Left edge in virtual-desktop coordinates.</param>
/// <param name="Y">Top edge in virtual-desktop coordinates.</param>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="IsPrimary">True when this is the primary monitor.</param>
public readonly record struct MonitorBounds(
    String Id,
    Int32 X,
    Int32 Y,
    Int32 Width,
    Int32 Height,
    Boolean IsPrimary);
