/*
 * GetUsbDevices returns Devices, or throws Failure when a test sets it, so error handling can be
 * tested.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeUsbTopologyQuery : IUsbTopologyQuery
{
    public List<UsbRawDevice> Devices { get; } = new();
    public Exception? Failure { get; set; }
    public IReadOnlyList<UsbRawDevice> GetUsbDevices() => Failure is null ? Devices : throw Failure;
}
