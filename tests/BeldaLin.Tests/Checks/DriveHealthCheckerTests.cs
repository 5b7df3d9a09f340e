/*
 * Feeds fake WMI rows for partitions, physical disks and reliability counters into the drive
 * health checker. When no game library is found, only C: is reported, with the raw codes turned
 * into labels. Partition rows link drive letters to disk numbers, which match the disks' DeviceId
 * strings.
 */
using BeldaLin.Core.Checks;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Protection;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Checks;

public class DriveHealthCheckerTests
{
    [Fact]
    public async Task Reads_the_wmi_rows_of_the_game_drives()
    {
        var wmi = new FakeWmiQuery();
        // Disk numbers are unsigned here, while the physical disk rows key on the same number as
        // text.
        wmi.Add("MSFT_Partition", ("DriveLetter", 'C'), ("DiskNumber", 0u));
        wmi.Add("MSFT_Partition", ("DriveLetter", 'E'), ("DiskNumber", 1u));
        // The assertions below require media type 4, health 0 and status {2} to read as SSD,
        // Healthy and OK.
        wmi.Add("MSFT_PhysicalDisk", ("DeviceId", "0"), ("FriendlyName", "Fast NVMe"), ("MediaType", (ushort)4),
            ("HealthStatus", (ushort)0), ("OperationalStatus", new ushort[] { 2 }));
        // The E: disk carries warning codes but must not appear, since its drive is not checked.
        wmi.Add("MSFT_PhysicalDisk", ("DeviceId", "1"), ("FriendlyName", "Old HDD"), ("MediaType", (ushort)3),
            ("HealthStatus", (ushort)1), ("OperationalStatus", new ushort[] { 5 }));
        // Only disk 0 has reliability counters. The byte temperature comes back as a double, 41.0.
        wmi.Add("MSFT_StorageReliabilityCounter", ("DeviceId", "0"), ("Temperature", (byte)41), ("Wear", (byte)3),
            ("PowerOnHours", 1200UL));
        var fs = new FakeFileSystem();
        var checker = new DriveHealthChecker(wmi, new GameLibraryLocator(fs, new FakeRegistry()), new FakeGameActivity(), fs);

        var result = await checker.CheckHealthAsync();

        // No library was found, so the fixed drive C: is the one checked; E:'s disk is left out.
        var drive = Assert.Single(result.Drives);
        Assert.Equal("C:", drive.DriveLetters);
        Assert.Equal(("SSD", "Healthy", "OK", true), (drive.MediaType, drive.HealthStatus, drive.OperationalStatus, drive.IsHealthy));
        Assert.Equal((41.0, 3, 1200UL), (drive.TemperatureCelsius, drive.WearPercent, drive.PowerOnHours));
        // The real WMI query must let the storage namespace through.
        Assert.All(wmi.Scopes, s => Assert.True(RealWmiQuery.IsAllowedScope(s)));
    }
}
