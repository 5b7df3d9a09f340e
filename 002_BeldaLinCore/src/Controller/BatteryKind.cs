namespace BeldaLin.Core.Controller;

/// <summary>How the pad is powered.</summary>
public enum BatteryKind { Unknown, Wired, Wireless }
