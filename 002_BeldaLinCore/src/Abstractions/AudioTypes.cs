namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Direction of audio flow through an endpoint device. Matches the Windows
/// EDataFlow enumeration (eRender == Render, eCapture == Capture).
/// </summary>
public enum AudioFlow
{
    /// <summary>
    /// Numeric values equal the Windows EDataFlow constants, so they can be cast straight to the
    /// native enum; do not renumber.
    /// </summary>
    Render = 0,
    Capture = 1,
}

/// <summary>
/// The role a Windows audio endpoint plays for the default-device assignment.
/// Matches the Windows ERole enumeration.
/// </summary>
public enum AudioRole
{
    /// <summary>
    /// Values mirror Windows ERole constants and are passed through by number; keep them unchanged.
    /// </summary>
    Console = 0,
    Multimedia = 1,
    Communications = 2,
}
