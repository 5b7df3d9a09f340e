/*
 * Builds a fake Steam library and an Epic manifest in a fake registry and filesystem, then tests
 * the library service and the parts built on it. These cover scanning into games with launch URIs
 * and keeping an ignored game out across rescans. They also cover recording last played when an
 * executable starts, play links, messages handed to a running instance, and a pending update read
 * from a manifest. The library service saves to the app data store and shares the settings store
 * with the recorder and update detector.
 */
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.Library;
using BeldaLin.Core.Companion.PlayLinks;
using BeldaLin.Core.Companion.Updates;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Companion;

public class LibraryTests
{
    private readonly FakeAppDataStore _data = new();
    private readonly FakeRegistry _registry = new();
    private readonly FakeFileSystem _fs = new();
    private readonly FakeGameActivity _activity = new();
    private readonly FakeLogSink _log = new();
    private readonly CompanionSettingsStore _settings;
    private readonly LibraryService _library;

    /// <summary>
    /// Writes a Steam appmanifest in its quoted key-value form. StateFlags, TargetBuildID and
    /// BytesToDownload vary per game, while buildid stays 100 and BytesDownloaded stays 1048576.
    /// </summary>
    private static string Acf(string appId, string name, int flags, string target = "100", long toDownload = 0) =>
        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"{flags}\"\n" +
        $"\t\"installdir\"\t\t\"{name}\"\n\t\"buildid\"\t\t\"100\"\n\t\"TargetBuildID\"\t\t\"{target}\"\n" +
        $"\t\"BytesToDownload\"\t\t\"{toDownload}\"\n\t\"BytesDownloaded\"\t\t\"1048576\"\n}}\n";

    public LibraryTests()
    {
        // A Steam library with Dota 2 (an update waiting) and an up-to-date game, and one Epic manifest.
        _registry.Set("HKCU", @"Software\Valve\Steam", "SteamPath", "C:/Steam");
        // Dota 2 has flags 6 and a target build 101 over build 100, with 3145728 bytes to
        // download.
        _fs.AddFile(@"C:\Steam\steamapps\appmanifest_570.acf", Acf("570", "Dota 2", 6, "101", 3145728));
        // Portal 2 has flags 4 and a target equal to its build, so nothing is waiting.
        _fs.AddFile(@"C:\Steam\steamapps\appmanifest_620.acf", Acf("620", "Portal 2", 4));
        _registry.Set("HKLM", @"SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher", "AppDataPath",
            @"C:\ProgramData\Epic\EpicGamesLauncher\Data");
        // The manifest is JSON, and its escaped backslashes give the install path
        // C:\Games\Fortnite.
        _fs.AddFile(@"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests\F1.item",
            "{\"DisplayName\":\"Fortnite\",\"AppName\":\"Fortnite\",\"InstallLocation\":\"C:\\\\Games\\\\Fortnite\"}");

        _settings = new CompanionSettingsStore(_data, new FakeSecretProtector());
        ILauncherScanner[] scanners = { new SteamScanner(_registry, _fs), new EpicScanner(_registry, _fs) };
        _library = new LibraryService(_data, _settings, _activity, scanners, _log);
    }

    [Fact]
    public async Task Scans_steam_and_epic_into_games_with_launch_links()
    {
        await _library.ScanAsync(force: true);

        var uris = _library.Games.ToDictionary(g => g.Title, g => g.LaunchUri);
        Assert.Equal("steam://rungameid/570", uris["Dota 2"]);
        Assert.Equal("com.epicgames.launcher://apps/Fortnite?action=launch&silent=true", uris["Fortnite"]);
        // Scanning writes the library file to the app data store.
        Assert.True(_data.Exists(LibraryService.StorageFileName));
    }

    [Fact]
    public async Task An_ignored_game_stays_out_after_a_rescan_and_no_scan_runs_while_a_game_plays()
    {
        await _library.ScanAsync(force: true);
        // Ignoring is done by title and survives the forced rescan.
        await _library.IgnoreGameAsync("Fortnite", true);
        await _library.ScanAsync(force: true);

        Assert.DoesNotContain(_library.Games, g => g.Title == "Fortnite");
        Assert.Contains(_library.IgnoredGames, g => g.Title == "Fortnite");

        // A fresh service over an empty store, with a game running, returns no games even when
        // forced.
        var fresh = new LibraryService(new FakeAppDataStore(), _settings, new FakeGameActivity { IsGameRunning = true },
            new ILauncherScanner[] { new SteamScanner(_registry, _fs) });
        Assert.Empty(await fresh.ScanAsync(force: true));
    }

    [Fact]
    public async Task Records_last_played_when_a_game_exe_starts()
    {
        await _library.ScanAsync(force: true);
        // The recorder gets the game list and the last-played setter as delegates, so a match
        // writes into the shared settings.
        var recorder = new PlayRecorder(() => _library.GetDetectedGames(), _library.SetLastPlayedAsync);

        var game = await recorder.OnGameStartedAsync("Dota2.exe");

        Assert.Equal("Dota 2", game?.Title);
        Assert.NotNull(_settings.Load().GetLastPlayed("Dota 2"));
        // An executable that matches no game returns null.
        Assert.Null(await recorder.OnGameStartedAsync("notepad.exe"));
    }

    [Fact]
    public async Task A_play_link_launches_an_installed_game_and_reports_a_missing_one()
    {
        await _library.ScanAsync(force: true);
        var starter = new FakeProcessStarter();
        var handler = new PlayLinkHandler(() => _library.AllGames, starter);

        // A known id launches, an unknown one is GameNotFound, and the bare scheme shows the hub.
        Assert.Equal(PlayLinkOutcome.Launched, handler.Handle("aldabexnews://play/steam-570").Outcome);
        Assert.Equal(PlayLinkOutcome.GameNotFound, handler.Handle("aldabexnews://play/steam-999").Outcome);
        Assert.Equal(PlayLinkOutcome.ShowHub, handler.Handle("aldabexnews://").Outcome);
        // An encoded space in the id makes the link Invalid.
        Assert.Equal(PlayLinkOutcome.Invalid, handler.Handle("aldabexnews://play/a%20b").Outcome);
        // Only the successful launch reaches the process starter.
        Assert.Equal(new[] { "steam://rungameid/570" }, starter.Started);
    }

    [Fact]
    public void A_later_start_hands_on_its_play_link_and_a_plain_start_only_shows_the_hub()
    {
        // Compose packs the arguments, and Parse picks out the link after --play while ignoring
        // --minimized.
        var link = InstanceMessageParser.Parse(InstanceMessageParser.Compose(new[] { "--minimized", "--play", "aldabexnews://play/steam-570" }));

        Assert.Equal(new InstanceCommand(InstanceCommandKind.PlayLink, "aldabexnews://play/steam-570"), link);
        Assert.Equal(InstanceCommandKind.Show, InstanceMessageParser.Parse(InstanceMessageParser.Compose(new[] { "--minimized" })).Kind);
        // A --play with no link after it falls back to Show.
        Assert.Equal(InstanceCommandKind.Show, InstanceMessageParser.Parse("--play").Kind);
    }

    [Fact]
    public async Task Lists_a_steam_update_waiting_in_its_manifest_but_not_an_up_to_date_game()
    {
        await _library.ScanAsync(force: true);
        // The news refresher is built over an HTTP fake with no replies set.
        var news = new NewsRefresher(new SiteApi(new FakeHttpText()), _data, _settings, _activity);
        var detector = new UpdateDetector(_library, news, _settings, _activity, _registry, _fs, _log);

        await detector.CheckAsync(forceProbe: true);

        // Only Dota 2 is listed, since Portal 2's target build matches its build.
        var update = Assert.Single(detector.Updates);
        Assert.Equal("Dota 2", update.Title);
        Assert.Equal("Update waiting", update.Status);
        // 3145728 − 1048576 = 2097152 bytes still to fetch, which matches the 2.0 MB shown.
        Assert.Equal("2.0 MB", update.FormattedSize);
        Assert.NotNull(detector.LastCheckAt);
    }
}
