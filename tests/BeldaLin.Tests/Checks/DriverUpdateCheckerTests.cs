/*
 * Runs the driver update checker three times over one video controller row. The first run is a
 * baseline, a raised version is reported as changed, and once it is acknowledged the same version
 * no longer counts.
 */
using BeldaLin.Core.Checks;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Checks;

public class DriverUpdateCheckerTests
{
    [Fact]
    public async Task A_driver_newer_than_the_one_seen_is_reported_once()
    {
        var wmi = new FakeWmiQuery();
        wmi.Add("Win32_VideoController", ("DeviceID", "VideoController1"), ("Name", "GeForce"), ("DriverVersion", "32.0.15.6094"));
        var checker = new DriverUpdateChecker(wmi, new FakeAppDataStore(), new FakeGameActivity());

        var first = await checker.CheckDriversAsync();
        // Rows are mutable dictionaries, so the version is bumped in place between runs.
        wmi.Rows["Win32_VideoController"][0]["DriverVersion"] = "32.0.15.6603";
        var changed = await checker.CheckDriversAsync();
        // The page acknowledges what it showed, as Clean or Dismiss do.
        checker.AcknowledgeCurrentDrivers(changed.CurrentDrivers);
        var after = await checker.CheckDriversAsync();

        Assert.True(first.IsFirstRun);
        Assert.False(first.HasChanged);
        Assert.True(changed.HasChanged);
        Assert.Equal("32.0.15.6603", Assert.Single(changed.ChangedDrivers).DriverVersion);
        Assert.False(after.HasChanged);
    }
}
