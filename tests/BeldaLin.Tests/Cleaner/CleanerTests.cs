/*
 * Tests the cleaner service over a fake filesystem, recycle bin, process snapshot, game activity
 * and clock, using the job list from the catalogue. Measure sizes each job. Clean deletes files
 * under the chosen jobs' roots and empties the bin. It does nothing while a game runs, and keeps a
 * running browser's cache and files younger than the minimum age. Selections are saved in the app
 * data store, and the default ticks apply until one is saved.
 */
using BeldaLin.Core.Cleaner;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Cleaner;

public class CleanerTests
{
    private readonly FakeCleanerFileSystem _files = new();
    /// <summary>
    /// The bin starts at 300 bytes in 2 items, and cleaning it adds both figures to the totals.
    /// </summary>
    private readonly FakeRecycleBin _bin = new() { SizeBytes = 300, ItemCount = 2 };
    private readonly FakeProcessSnapshot _processes = new();
    private readonly FakeGameActivity _games = new();
    private readonly FakeClock _clock = new();
    private readonly FakeAppDataStore _appData = new();
    private readonly CleanerService _service;
    private readonly IReadOnlyList<CleanerJob> _jobs = new CleanerCatalogue(new FakeFileSystem()).GetAllJobs();

    public CleanerTests() =>
        _service = new CleanerService(_files, _bin, _processes, _games, _clock, _appData, new FakeLogSink());

    /// <summary>
    /// Single throws on a missing or repeated id, so the tests also pin the catalogue ids they use.
    /// </summary>
    private CleanerJob Job(string id) => _jobs.Single(j => j.Id == id);

    [Fact]
    public async Task Measure_then_clean_removes_only_the_chosen_jobs_files_and_reports_the_bytes()
    {
        _files.Add(Path.Combine(Job("shader-d3d").Roots[0], "a.bin"), 1000);
        _files.Add(Path.Combine(Job("shader-nvidia").Roots[0], "b.bin"), 500);

        var measured = await _service.MeasureAsync(_jobs);
        Assert.Equal(1000, measured.Single(m => m.JobId == "shader-d3d").SizeBytes);
        Assert.Equal(300, measured.Single(m => m.JobId == "recycle-bin").SizeBytes);

        var result = await _service.CleanAsync(new[] { Job("shader-d3d"), Job("recycle-bin") });

        // 1000 bytes from a.bin plus the bin's 300. The three deletions are the file and the two
        // bin items.
        Assert.Equal(1300, result.TotalFreedBytes);
        Assert.Equal(3, result.TotalDeletedCount);
        // b.bin belongs to a job that was not chosen, so it is the only file left.
        Assert.EndsWith("b.bin", Assert.Single(_files.Files).FullPath);
        Assert.Equal(0, _bin.ItemCount);
    }

    [Fact]
    public async Task Nothing_is_cleaned_while_a_game_runs()
    {
        _files.Add(Path.Combine(Job("shader-d3d").Roots[0], "a.bin"), 1000);
        _games.IsGameRunning = true;

        var result = await _service.CleanAsync(new[] { Job("shader-d3d"), Job("recycle-bin") });

        // No bytes are freed, the file stays, and the bin still has its 2 items.
        Assert.Equal(0, result.TotalFreedBytes);
        Assert.Single(_files.Files);
        Assert.Equal(2, _bin.ItemCount);
    }

    [Fact]
    public async Task A_running_browsers_cache_and_files_younger_than_the_minimum_age_are_kept()
    {
        var chrome = Job("browser-chrome");
        var temp = Job("temp-files");
        _files.Add(Path.Combine(chrome.Roots[0], "c.bin"), 10);
        // The temp file from two days ago is old enough to go, while the one from an hour ago is
        // kept.
        _files.Add(Path.Combine(temp.Roots[0], "old.tmp"), 20, _clock.UtcNow.AddDays(-2));
        _files.Add(Path.Combine(temp.Roots[0], "new.tmp"), 40, _clock.UtcNow.AddHours(-1));
        // The process name is in upper case, yet the job status names chrome.exe.
        _processes.Processes.Add(new(1, 0, "CHROME.EXE"));

        var result = await _service.CleanAsync(new[] { chrome, temp });

        // Only old.tmp's 20 bytes are freed. The browser cache file and new.tmp remain, two files
        // in all.
        Assert.Equal(20, result.TotalFreedBytes);
        Assert.Contains("chrome.exe", result.JobMetrics.Single(m => m.JobId == chrome.Id).Status);
        Assert.Equal(2, _files.Files.Count);
    }

    [Fact]
    public void The_default_ticks_hold_until_a_selection_is_saved()
    {
        Assert.Equal(_jobs.Where(j => j.DefaultTicked).Select(j => j.Id).Order(), _service.LoadSelectedJobIds(_jobs).Order());

        // An id that no job has is dropped on load, leaving only shader-amd.
        _service.SaveSelectedJobIds(new[] { "shader-amd", "gone-job" });

        Assert.Equal("shader-amd", Assert.Single(_service.LoadSelectedJobIds(_jobs)));
    }
}
