/*
 * Tests NewsRefresher through a fake HTTP layer and in-memory app data. Each test seeds replies by
 * exact URL under the site's data folder, then builds a refresher over a SiteApi, a settings store
 * and a library function, and checks the snapshot it returns. Per-game files are named with
 * SiteKeys.KeyForTitle of the game's title, so the news and patch URLs must be built with that
 * same key. Any URL left without a seeded reply answers with status 0, and the tests use this to
 * stand for being offline.
 */
using BeldaLin.Core.Companion;
using BeldaLin.Core.Models;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Companion;

public class NewsTests
{
    private const string Site = SiteApi.DefaultSiteUrl;

    [Fact]
    public async Task A_refresh_turns_the_site_files_into_headlines_patch_notes_and_releases_keeps_them_offline_and_fetches_again_once_back()
    {
        var http = new FakeHttpText();
        var data = new FakeAppDataStore();
        var settings = new CompanionSettingsStore(data, new FakeSecretProtector());
        // The single library game is what the refresher looks up news and patch files for; its
        // title gives the key used in the URLs below.
        var library = new List<DetectedGame> { new() { Id = "steam-570", Title = "Dota 2", LastPlayed = DateTime.UtcNow } };
        var news = new NewsRefresher(new SiteApi(http), data, settings, new FakeGameActivity(), () => library);

        var key = SiteKeys.KeyForTitle("Dota 2");
        // The news item is timestamped five hours back, in Unix seconds.
        var ts = DateTimeOffset.UtcNow.AddHours(-5).ToUnixTimeSeconds();
        http.Reply($"{Site}/data/news-{key}.json",
            $"{{\"items\":[{{\"title\":\"New hero Kez arrives\",\"url\":\"https://news.example/kez\",\"timestamp\":{ts}}}]}}");
        // The patch note is 60 seconds older than the news item, and the expected headline order
        // puts the newer news item first.
        http.Reply($"{Site}/data/patch-{key}.json",
            $"{{\"items\":[{{\"title\":\"Gameplay patch 7.38 notes\",\"url\":\"https://news.example/738\",\"timestamp\":{ts - 60}}}]}}");
        // The release date is written as yyyy-MM-dd five days after today, which the snapshot
        // reports as 5 days remaining.
        http.Reply($"{Site}/data/calendar.json",
            $"{{\"games\":[{{\"title\":\"Deadlock\",\"isoDate\":\"{DateTime.Today.AddDays(5):yyyy-MM-dd}\",\"steamUrl\":\"https://store.example/d\"}}]}}");

        var snap = await news.RefreshNowAsync();

        Assert.Equal(new[] { "New hero Kez arrives", "Gameplay patch 7.38 notes" }, snap.Headlines.Select(h => h.Title));
        Assert.True(Assert.Single(snap.PatchesByKey[key!]).IsPatchNote);
        Assert.Equal(5, Assert.Single(snap.Releases).DaysRemaining);
        Assert.False(snap.Offline);
        Assert.True(data.Exists(NewsRefresher.CacheFileName));

        // The seeded replies are copied before clearing, so they can be restored later; with the
        // dictionary empty, every URL answers status 0.
        var replies = http.Responses.ToList();
        http.Responses.Clear();
        var offline = await news.RefreshNowAsync();

        // With nothing answered, the snapshot is marked offline but still carries the two cached
        // headlines and the earlier refresh time.
        Assert.True(offline.Offline);
        Assert.Equal(2, offline.Headlines.Count);
        Assert.Equal(snap.RefreshedAt, offline.RefreshedAt);

        // A fetch that got no answer puts no file on the back-off.
        foreach (var (url, reply) in replies) http.Responses[url] = reply;
        Assert.Equal(2, (await news.RefreshNowAsync()).Headlines.Count);
    }

    [Fact]
    public async Task A_muted_library_games_stories_carry_its_title_and_stay_out_of_the_headlines()
    {
        var http = new FakeHttpText();
        var data = new FakeAppDataStore();
        var settings = new CompanionSettingsStore(data, new FakeSecretProtector());
        // The game is muted in settings before the refresher exists, so the first refresh already
        // sees it muted.
        settings.Update(s => s.SetGameMuted("Dota 2", true));
        var news = new NewsRefresher(new SiteApi(http), data, settings, new FakeGameActivity(),
            () => new List<DetectedGame> { new() { Title = "Dota 2" } });
        var key = SiteKeys.KeyForTitle("Dota 2");
        http.Reply($"{Site}/data/news-{key}.json",
            $"{{\"items\":[{{\"title\":\"New hero Kez arrives\",\"url\":\"https://news.example/kez\",\"timestamp\":{DateTimeOffset.UtcNow.AddHours(-5).ToUnixTimeSeconds()}}}]}}");
        // An empty calendar, with the patch URL left unanswered, leaves the news file as the only
        // source of stories.
        http.Reply($"{Site}/data/calendar.json", "{\"games\":[]}");

        var snap = await news.RefreshNowAsync();

        Assert.Equal("Dota 2", Assert.Single(snap.NewsByKey[key!]).GameTitle);
        Assert.Empty(snap.Headlines);
    }

    [Fact]
    public async Task Nothing_is_fetched_while_a_game_runs()
    {
        var http = new FakeHttpText();
        var data = new FakeAppDataStore();
        var news = new NewsRefresher(new SiteApi(http), data, new CompanionSettingsStore(data, new FakeSecretProtector()),
            new FakeGameActivity { IsGameRunning = true }, () => new List<DetectedGame> { new() { Title = "Dota 2" } });

        // This calls RefreshAsync rather than RefreshNowAsync; with a game running, not even one
        // request reaches the fake.
        await news.RefreshAsync();

        Assert.Empty(http.Requests);
    }
}
