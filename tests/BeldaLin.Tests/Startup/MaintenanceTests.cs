using BeldaLin.Core.Cleaner;
using BeldaLin.Core.Scan;
using BeldaLin.Core.Startup;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Startup;

public class MaintenanceTests
{
    [Fact]
    public async Task The_maintenance_run_is_due_after_a_week_and_not_before()
    {
        var clock = new FakeClock();
        var appData = new FakeAppDataStore();
        var games = new FakeGameActivity();
        var log = new FakeLogSink();
        var cleaner = new CleanerService(new FakeCleanerFileSystem(), new FakeRecycleBin(), new FakeProcessSnapshot(),
            games, clock, appData, log);
        var scheduler = new MaintenanceScheduler(cleaner, new CleanerCatalogue(new FakeFileSystem()),
            new HealthChecker(new FakeRegistry(), new FakePowerSettingsQuery(), new FakeSystemHealthProbe()),
            games, appData, clock, log);
        scheduler.SaveSettings(new MaintenanceSettings { IsEnabled = true, LastRunUtc = clock.UtcNow });

        clock.Advance(TimeSpan.FromDays(7) - TimeSpan.FromMinutes(1));
        Assert.Null(await scheduler.CheckAndRunIfDueAsync());

        clock.Advance(TimeSpan.FromMinutes(1));
        var run = await scheduler.CheckAndRunIfDueAsync();
        Assert.True(run!.Success);
        Assert.True(run.HealthChecksTotal > 0);
        Assert.Equal(clock.UtcNow, scheduler.LoadSettings().LastRunUtc);
        Assert.False(scheduler.IsDue());
    }
}
