namespace BeldaLin.Core.Controller;

/// <summary>
/// One poll sample from the pad: connection, buttons, triggers and stick axes.
/// </summary>
public readonly record struct PadState(
    bool Connected,
    PadButtons Buttons,
    byte LeftTrigger,
    byte RightTrigger,
    short LeftX,
    short LeftY,
    short RightX,
    short RightY)
{
    /// <summary>
    /// The default value has Connected false, with zero buttons, triggers and axes.
    /// </summary>
    public static PadState Disconnected => default;
}
