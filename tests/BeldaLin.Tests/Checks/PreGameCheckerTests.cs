/*
 * Runs the pre-game checker over fakes for memory, video memory, drive space and performance
 * counters. The game drive is found from the registered Steam path. The default fakes pass every
 * check. Less free memory and drive space and a hotter CPU give three warnings.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Checks;
using BeldaLin.Core.Protection;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Checks;

public class PreGameCheckerTests
{
    private readonly FakeMemoryQuery _memory = new();
    private readonly FakeDriveSpaceQuery _drives = new();
    private readonly FakePerfCounters _perf = new();
    private readonly FakeRegistry _registry = new();

    private PreGameCheckResult Run()
    {
        // Steam's library is a game drive, found the way AppServices' locator finds it.
        _registry.Set("HKCU", @"Software\Valve\Steam", "SteamPath", @"D:\Steam");
        var locator = new GameLibraryLocator(new FakeFileSystem(), _registry);
        return new PreGameChecker(_memory, new FakeVideoMemoryQuery(), _drives, locator, _perf).RunCheck();
    }

    [Fact]
    public void Passes_on_a_pc_with_room_and_cool_cpu()
    {
        var result = Run();

        Assert.True(result.OverallPassed);
        Assert.Equal(0, result.WarningCount);
        Assert.Equal(CheckStatus.Pass, Assert.Single(result.Drives).Status);
        // Only the library drive's root is queried for free space, after the path is normalized to
        // full form.
        Assert.Equal(Path.GetPathRoot(Path.GetFullPath(@"D:\Steam")), Assert.Single(_drives.Asked));
    }

    [Fact]
    public void Warns_on_low_memory_a_full_game_drive_and_heat()
    {
        // The shifts give 16 GiB and 1 GiB for memory and 15 GiB free on the drive. With 90 as the
        // CPU temperature, each of the three raises one warning.
        _memory.Status = new MemoryStatus(16UL << 30, 1UL << 30);
        _drives.FreeBytes = 15L << 30;
        _perf.CpuTemperature = 90;

        var result = Run();

        Assert.False(result.OverallPassed);
        Assert.Equal(3, result.WarningCount);
        Assert.Equal(CheckStatus.Warning, result.RamStatus);
        Assert.Equal(CheckStatus.Warning, result.Drives[0].Status);
        Assert.Contains("Warning", result.CpuTempSummary);
    }
}
