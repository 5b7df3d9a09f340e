namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The USB devices present, each with its parent device.
/// </summary>
public interface IUsbTopologyQuery
{
    IReadOnlyList<UsbRawDevice> GetUsbDevices();
}
