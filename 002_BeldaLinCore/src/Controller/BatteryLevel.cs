namespace BeldaLin.Core.Controller;

/// <summary>Charge of a wireless pad, in XInput's four steps.</summary>
public enum BatteryLevel { Empty, Low, Medium, Full }
