/*
 * Runs MaintenanceScheduler over a CleanerService backed by an in-memory file system and recycle
 * bin. It checks the weekly due rule and which cleaner jobs actually run. The scheduler takes the
 * cleaner's saved job selection and the catalogue's job roots, then records its run time through
 * the same app-data store and clock.
 */
using BeldaLin.Core.Cleaner;
using BeldaLin.Core.Scan;
using BeldaLin.Core.Startup;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Startup;

public class MaintenanceTests
{
    [Fact]
    public async Task The_maintenance_run_is_due_after_a_week_and_cleans_only_the_ticked_jobs_but_browsers_and_the_recycle_bin()
    {
        var clock = new FakeClock();
        var appData = new FakeAppDataStore();
        var games = new FakeGameActivity();
        var log = new FakeLogSink();
        var files = new FakeCleanerFileSystem();
        var bin = new FakeRecycleBin { SizeBytes = 300, ItemCount = 2 };
        var cleaner = new CleanerService(files, bin, new FakeProcessSnapshot(), games, clock, appData, log);
        var catalogue = new CleanerCatalogue(new FakeFileSystem());
        // Returns a job's first root from the catalogue, so each test file lands where that job
        // looks.
        string Root(string job) => catalogue.GetAllJobs().Single(j => j.Id == job).Roots[0];
        files.Add(Path.Combine(Root("shader-d3d"), "a.bin"), 1000);
        files.Add(Path.Combine(Root("shader-nvidia"), "b.bin"), 500);
        files.Add(Path.Combine(Root("browser-chrome"), "c.bin"), 10);
        // The ticked jobs are one shader job, a browser job and the recycle bin. The run is
        // expected to delete only the shader file, leaving the browser file and the bin's two
        // items.
        cleaner.SaveSelectedJobIds(new[] { "shader-d3d", "browser-chrome", "recycle-bin" });
        var scheduler = new MaintenanceScheduler(cleaner, catalogue,
            new HealthChecker(new FakeRegistry(), new FakePowerSettingsQuery(), new FakeSystemHealthProbe()),
            games, appData, clock, log);
        scheduler.SaveSettings(new MaintenanceSettings { IsEnabled = true, LastRunUtc = clock.UtcNow });

        clock.Advance(TimeSpan.FromDays(7) - TimeSpan.FromMinutes(1));
        // One minute short of seven days is not yet due, so no run result comes back.
        Assert.Null(await scheduler.CheckAndRunIfDueAsync());

        clock.Advance(TimeSpan.FromMinutes(1));
        var run = await scheduler.CheckAndRunIfDueAsync();
        Assert.True(run!.Success);
        Assert.Equal((1000L, 1), (run.TotalFreedBytes, run.DeletedFileCount));
        Assert.Equal(new[] { "b.bin", "c.bin" }, files.Files.Select(f => Path.GetFileName(f.FullPath)));
        Assert.Equal(2, bin.ItemCount);
        Assert.True(run.HealthChecksTotal > 0);
        Assert.Equal(clock.UtcNow, scheduler.LoadSettings().LastRunUtc);
        Assert.False(scheduler.IsDue());
    }
}
