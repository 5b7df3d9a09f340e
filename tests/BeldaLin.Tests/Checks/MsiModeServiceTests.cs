/*
 * Tests the MSI mode service over a fake device list and a fake MSI registry. Apply writes 1 for
 * each chosen device and keeps a backup in the app data store. Undo puts the earlier values back
 * and drops the backup. A SATA AHCI controller is refused even in advanced mode, and it and an
 * EHCI controller are rated NotRecommended.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Checks;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Checks;

public class MsiModeServiceTests
{
    private const string Gpu = @"PCI\VEN_10DE&DEV_2684\4&1";
    private const string Nic = @"PCI\VEN_8086&DEV_15F3\4&2";
    private const string Sata = @"PCI\VEN_8086&DEV_7AE2\3&3";

    private readonly FakeMsiRegistry _registry = new();
    private readonly FakeDeviceList _devices = new();
    private readonly FakeAppDataStore _store = new();

    /// <summary>
    /// Each call makes a fresh service over the same fakes, so a backup written by one instance is
    /// seen by the next.
    /// </summary>
    private MsiModeService Service() =>
        new(_devices, _registry, _store, new FakeLogSink(), new FakeClock());

    public MsiModeServiceTests()
    {
        _devices.Devices.Add(new PciDeviceInfo(Gpu, "GeForce", "Display"));
        _devices.Devices.Add(new PciDeviceInfo(Nic, "Ethernet", "Net"));
        _devices.Devices.Add(new PciDeviceInfo(Sata, "Standard SATA AHCI Controller", "HDC", Service: "storahci"));
        // Only the NIC has a prior value (0). The GPU has none, so undo must delete its entry
        // rather than write a value.
        _registry.Values[Nic] = 0;
    }

    [Fact]
    public void Apply_then_undo_restores_the_saved_values()
    {
        var service = Service();
        var first = service.Apply(new[] { Gpu, Nic });
        // A second apply keeps the backup of the first, so undo still finds the originals.
        service.Apply(new[] { Gpu });

        Assert.True(first.Success);
        Assert.Equal(1, _registry.Values[Gpu]);
        Assert.Equal(1, _registry.Values[Nic]);
        Assert.True(service.HasBackup);

        var undo = service.Undo();

        Assert.True(undo.Success);
        // The GPU had no entry before Apply, so Undo removes it, while the NIC goes back to 0.
        Assert.False(_registry.Values.ContainsKey(Gpu));
        Assert.Equal(0, _registry.Values[Nic]);
        Assert.False(service.HasBackup);
    }

    [Fact]
    public void A_sata_ahci_controller_is_refused_even_in_advanced_mode()
    {
        // Setting advanced to true does not lift the SATA refusal. The device is listed as failed
        // and nothing is written for it.
        var result = Service().Apply(new[] { Sata }, advanced: true);

        Assert.False(result.Success);
        Assert.Equal(Sata, Assert.Single(result.FailedDevices).InstanceId);
        Assert.False(_registry.Values.ContainsKey(Sata));
        Assert.Equal(MsiRecommendation.NotRecommended,
            Service().GetDevices(includeAll: true).Single(d => d.InstanceId == Sata).Recommendation);
    }

    [Fact]
    public void An_ehci_controller_known_only_by_its_service_is_not_recommended()
    {
        const string Ehci = @"PCI\VEN_8086&DEV_1E2D\3&4";
        // Added with the usbehci service value. With every device listed, its rating must still be
        // NotRecommended.
        _devices.Devices.Add(new PciDeviceInfo(Ehci, "Standard Enhanced PCI to USB Host Controller", "USB", Service: "usbehci"));

        Assert.Equal(MsiRecommendation.NotRecommended,
            Service().GetDevices(includeAll: true).Single(d => d.InstanceId == Ehci).Recommendation);
    }
}
