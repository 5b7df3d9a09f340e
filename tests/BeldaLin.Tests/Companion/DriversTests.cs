/*
 * Runs a hardware scan over one fake video controller row, then builds display rows from the saved
 * scan. The GPU row shows a version converted from the WMI driver version string and a link to the
 * vendor. With game mode on, a rescan is refused.
 */
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.Drivers;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Companion;

public class DriversTests
{
    [Fact]
    public async Task A_hardware_scan_lists_the_gpu_with_its_driver_and_vendor_link_and_waits_for_a_game()
    {
        var wmi = new FakeWmiQuery();
        wmi.Add("Win32_VideoController", ("Name", "NVIDIA GeForce RTX 4070"), ("AdapterCompatibility", "NVIDIA"),
            ("DriverVersion", "32.0.15.6094"), ("DriverDate", "20240815000000.000000-000"));
        var settings = new CompanionSettingsStore(new FakeAppDataStore(), new FakeSecretProtector());
        var activity = new FakeGameActivity();
        var scanner = new HardwareScanner(wmi, activity, settings);

        var result = await scanner.ScanAsync();

        Assert.Equal(ScanOutcome.Done, result.Outcome);
        // The rows are built from the saved scan, not from the scan result.
        var row = Assert.Single(DriverLinks.BuildRows(scanner.LoadSaved()), r => r.Name.Contains("RTX 4070"));
        // The row shows 560.94, not the raw WMI string.
        Assert.Equal("560.94", row.Version);
        Assert.Contains("nvidia", row.LinkUrl, StringComparison.OrdinalIgnoreCase);

        // Setting only GameModeOn is enough for the scan to refuse.
        activity.GameModeOn = true;
        Assert.Equal(ScanOutcome.RefusedGameRunning, (await scanner.ScanAsync()).Outcome);
    }
}
