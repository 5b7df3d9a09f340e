/*
 * Declares a seam returning a read-only list of PCI device descriptions.
 */
namespace BeldaLin.Core.Abstractions;

public interface IDeviceList
{
    IReadOnlyList<PciDeviceInfo> ListDevices();
}
