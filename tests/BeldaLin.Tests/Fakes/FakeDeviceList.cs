/*
 * Serves the test's device list; ListDevices returns a copy, so callers can't change the list the
 * test holds.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeDeviceList : IDeviceList
{
    public List<PciDeviceInfo> Devices { get; } = new();
    public IReadOnlyList<PciDeviceInfo> ListDevices() => Devices.ToList();
}
