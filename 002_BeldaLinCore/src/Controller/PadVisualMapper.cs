namespace BeldaLin.Core.Controller;

/// <summary>
/// Turns a <see cref="PadState"/> into the <see cref="PadVisual"/> the page draws. Pure: no state,
/// no deadzone, so a stick's rest position shows as it is.
/// </summary>
public static class PadVisualMapper
{
    public static PadVisual Map(PadState s)
    {
        if (!s.Connected) return PadVisual.Idle;
        var b = s.Buttons;
        return new PadVisual(
            b.HasFlag(PadButtons.A), b.HasFlag(PadButtons.B), b.HasFlag(PadButtons.X), b.HasFlag(PadButtons.Y),
            b.HasFlag(PadButtons.LeftShoulder), b.HasFlag(PadButtons.RightShoulder),
            b.HasFlag(PadButtons.Back), b.HasFlag(PadButtons.Start),
            b.HasFlag(PadButtons.LeftThumb), b.HasFlag(PadButtons.RightThumb),
            b.HasFlag(PadButtons.DPadUp), b.HasFlag(PadButtons.DPadDown),
            b.HasFlag(PadButtons.DPadLeft), b.HasFlag(PadButtons.DPadRight),
            s.LeftTrigger / 255.0, s.RightTrigger / 255.0,
            new StickPoint(Axis(s.LeftX), Axis(s.LeftY)),
            new StickPoint(Axis(s.RightX), Axis(s.RightY)));
    }

    // The axis runs -32768..32767; -32768 is clamped so both ends read 1.
    private static double Axis(short v) => Math.Max(v / 32767.0, -1.0);
}
