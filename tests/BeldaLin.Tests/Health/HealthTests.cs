/*
 * Tests HealthChecker and HealthFixer. HealthChecker turns registry values, the active power plan,
 * power setting values and probe results into named checks, each with a status and an optional fix
 * id. HealthFixer applies a fix by id and saves an undo record in app data, and a later fixer
 * instance can read that record and apply it.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Health;
using BeldaLin.Core.Scan;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Health;

public class HealthTests
{
    private readonly FakeRegistry _registry = new();
    private readonly FakePowerSettingsQuery _powerQuery = new();
    private readonly FakeSystemHealthProbe _probe = new();

    /// <summary>
    /// Builds a new checker on each call, so changes made to the fakes between calls are seen.
    /// Results are keyed by check name, and a repeated name would make ToDictionary throw.
    /// </summary>
    private Dictionary<string, (string Status, string? FixId)> Check() =>
        new HealthChecker(_registry, _powerQuery, _probe).CheckAll().ToDictionary(c => c.Name, c => (c.Status, c.FixId));

    [Fact]
    public void Checks_report_good_or_a_fixable_problem_from_the_registry_and_power_values()
    {
        _registry.Set("HKCU", HealthChecker.GameConfigStoreKey, HealthChecker.GameDvrValue, 0);
        _registry.Set("HKLM", HealthChecker.GraphicsDriversKey, HealthChecker.HagsValue, 1);
        // The power saver plan gives a Warning with no fix id, while HAGS and USB selective
        // suspend each report one.
        _powerQuery.ActivePlan = new PowerPlanInfo(HealthChecker.PowerSaverGuid, "Power saver", true);
        _powerQuery.Values[FakePowerSettingsQuery.Key(PowerStep.UsbSubgroup, PowerStep.UsbSelectiveSuspend, ac: true)] = 1;
        _probe.Memory = new MemoryProbeResult(2400, 3600, 2, true);
        _probe.Storage = new StorageSpaceAndTrimProbeResult(true,
            [new DriveSpaceProbeItem(@"C:\", 500_000_000_000, 20_000_000_000, true, false)]);

        var checks = Check();

        Assert.Equal(("Good", null), checks["GameDVR"]);
        Assert.Equal(("Warning", "HAGS"), checks["HAGS"]);
        Assert.Equal(("Warning", null), checks["Power plan"]);
        Assert.Equal(("Warning", "UsbSelectiveSuspend"), checks["USB selective suspend"]);
        Assert.Equal("Info", checks["PCIe link state power management"].Status);
        Assert.Equal("Warning", checks["Memory speed"].Status);
        Assert.Equal("Good", checks["TRIM"].Status);
        Assert.Equal("Warning", checks["Free space"].Status);
        Assert.False(checks.ContainsKey("Secure Boot"));
    }

    [Fact]
    public void Without_a_GameDVR_value_Windows_records_by_default()
    {
        // With no GameDVR value in the fake registry, the check warns and offers the GameDVR fix.
        // Setting only AppCaptureEnabled to 0 then turns it Good.
        Assert.Equal(("Warning", "GameDVR"), Check()["GameDVR"]);
        _registry.Set("HKCU", HealthChecker.AppCaptureKey, HealthChecker.AppCaptureValue, 0);
        Assert.Equal("Good", Check()["GameDVR"].Status);
    }

    [Fact]
    public void A_fix_and_its_undo_put_the_values_back_even_when_fixed_twice()
    {
        var power = new FakePowerControl();
        var usb = FakePowerControl.Key(power.Active!, PowerStep.UsbSelectiveSuspend, ac: true);
        power.Values[usb] = 1;
        _registry.Set("HKCU", HealthChecker.GameConfigStoreKey, HealthChecker.GameDvrValue, 1);
        var appData = new FakeAppDataStore();
        var fixer = new HealthFixer(_registry, power, appData, new FakeLogSink());

        // Fixing twice must keep the first undo record. If the second fix overwrote it with the
        // already-fixed values, the undo would write back 0 instead of 1.
        fixer.Fix("GameDVR");
        fixer.Fix("GameDVR");
        fixer.Fix("UsbSelectiveSuspend");
        Assert.Equal(0, _registry.GetDword("HKCU", HealthChecker.GameConfigStoreKey, HealthChecker.GameDvrValue));
        // The GameDVR fix also writes the AppCapture value, which did not exist before the fix.
        Assert.Equal(0, _registry.GetDword("HKCU", HealthChecker.AppCaptureKey, HealthChecker.AppCaptureValue));
        Assert.Equal(0u, power.Values[usb]);

        // A new fixer reads the undo record the first one saved in app data.
        var later = new HealthFixer(_registry, power, appData, new FakeLogSink());
        Assert.True(later.HasUndo("GameDVR"));
        later.Undo("GameDVR");
        later.Undo("UsbSelectiveSuspend");

        Assert.Equal(1, _registry.GetDword("HKCU", HealthChecker.GameConfigStoreKey, HealthChecker.GameDvrValue));
        // The undo deletes the AppCapture value rather than writing 0, because the value was
        // absent before the fix.
        Assert.Null(_registry.GetDword("HKCU", HealthChecker.AppCaptureKey, HealthChecker.AppCaptureValue));
        Assert.Equal(1u, power.Values[usb]);
        // Applying the undo uses up its record.
        Assert.False(later.HasUndo("GameDVR"));
    }
}
