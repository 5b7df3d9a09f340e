namespace BeldaLin.Core.Controller;

/// <summary>
/// One battery reading: wired reads as such, wireless as a level.
/// </summary>
public readonly record struct PadBattery(BatteryKind Kind, BatteryLevel Level)
{
    /// <summary>The small secondary label, e.g. "Battery low" / "Wired".</summary>
    public string Text => Kind switch
    {
        BatteryKind.Wired => "Wired",
        BatteryKind.Wireless => Level switch
        {
            BatteryLevel.Full => "Battery full",
            BatteryLevel.Medium => "Battery medium",
            BatteryLevel.Low => "Battery low",
            BatteryLevel.Empty => "Battery empty",
            _ => "Wireless",
        },
        _ => "Battery unknown",
    };
}
