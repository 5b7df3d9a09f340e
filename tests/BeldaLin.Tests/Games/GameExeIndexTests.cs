/*
 * Tests that GameExeIndex finds game executables under the library folder it locates through a
 * registry value, applies exclusions without regard to case, and keeps its scan in the app data
 * store. Every index here is built over the same fake file system, registry and store, so a later
 * index reads back what an earlier one cached.
 */
using BeldaLin.Core.Games;
using BeldaLin.Core.Protection;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Games;

public class GameExeIndexTests
{
    private readonly FakeFileSystem _fs = new();
    private readonly FakeRegistry _registry = new();
    private readonly FakeAppDataStore _store = new();

    public GameExeIndexTests()
    {
        // Linux paths, since System.IO.Path does not split on '\' here.
        _registry.Set("HKCU", @"Software\Valve\Steam", "SteamPath", "/steam");
        // This file sits outside steamapps/common and is missing from ExeNames in the first test,
        // so the scan does not list it as a game.
        _fs.AddFile("/steam/bin/steamservice.exe");
        _fs.AddFile("/steam/steamapps/common/Hero/Hero/Binaries/Win64/Hero-Win64-Shipping.exe");
        // This uninstaller sits beside a game folder and is also missing from ExeNames, so it is
        // not taken for the game.
        _fs.AddFile("/steam/steamapps/common/Hero/unins000.exe");
        _fs.AddFile("/steam/steamapps/common/Quest/quest.exe");
    }

    private GameExeIndex NewIndex() => new(_fs, new GameLibraryLocator(_fs, _registry), _store);

    [Fact]
    public void Finds_the_games_in_the_library_folders_and_leaves_out_excluded_ones()
    {
        var index = NewIndex();
        // The exclusion is written in a different case from the file quest.exe, so exclusion
        // matching has to ignore case.
        index.SetExcludedExeNames(new[] { "QUEST.exe" });

        index.LoadOrRebuild();

        Assert.Equal(new[] { "Hero-Win64-Shipping.exe" }, index.ExeNames);
        Assert.Contains("quest.exe", index.AllDetectedExeNames);
        // Contains matches by file name alone, ignoring the folder and the case.
        Assert.True(index.Contains(@"D:\Any\hero-win64-shipping.exe"));
        index.Unexclude("quest.exe");
        Assert.True(index.Contains("quest.exe"));
    }

    [Fact]
    public void A_cached_index_is_read_back_and_one_from_an_older_scan_is_scanned_again()
    {
        NewIndex().LoadOrRebuild();
        _fs.AddFile("/steam/steamapps/common/Rally/rally.exe");

        var cached = NewIndex();
        cached.LoadOrRebuild();
        cached.EnsureCurrentScanVersion();
        Assert.False(cached.Contains("rally.exe"));

        // Writing a cache with ScanVersion 1 makes EnsureCurrentScanVersion rescan, which finds
        // rally.exe. The up-to-date cache read just above did not find it.
        _store.WriteTextAtomic(GameExeIndex.FileName, """{ "ScanVersion": 1, "Detected": ["quest.exe"] }""");
        var old = NewIndex();
        old.LoadOrRebuild();
        old.EnsureCurrentScanVersion();
        Assert.True(old.Contains("rally.exe"));
    }
}
