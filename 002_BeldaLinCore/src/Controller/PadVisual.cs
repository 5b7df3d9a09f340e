namespace BeldaLin.Core.Controller;

/// <summary>
/// What the Controller page draws for one poll: which buttons are lit, how far each trigger is
/// pulled (0 to 1) and where each stick sits (-1 to 1, up positive as XInput reports it).
/// </summary>
public readonly record struct PadVisual(
    bool A, bool B, bool X, bool Y,
    bool LeftShoulder, bool RightShoulder,
    bool Back, bool Start,
    bool LeftThumb, bool RightThumb,
    bool DPadUp, bool DPadDown, bool DPadLeft, bool DPadRight,
    double LeftTrigger, double RightTrigger,
    StickPoint LeftStick, StickPoint RightStick)
{
    /// <summary>Nothing lit, triggers released, sticks centred: the dimmed pad.</summary>
    public static PadVisual Idle => default;
}
