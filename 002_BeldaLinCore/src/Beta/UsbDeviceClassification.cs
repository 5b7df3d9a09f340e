namespace BeldaLin.Core.Beta;

/// <summary>How the USB audit sorts a device.</summary>
public enum UsbDeviceClassification { GamingInput, HighBandwidth, Other }
