/*
 * Tests the companion account flows against a fake HTTP client that replies by URL. Sign-in
 * creates a handshake, shows its confirm code, opens the provider login URL and polls until a
 * token arrives. The token is stored through the secret protector, so the raw value never appears
 * in the settings file. Also covered are an expired session, library sync gated on a credential on
 * file, and importing an older companion config whose token must be in protected form.
 */
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.Account;
using BeldaLin.Core.Models;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Companion;

public class AccountTests
{
    private const string Site = SiteApi.DefaultSiteUrl;
    private const string Session = "0123456789abcdef0123456789abcdef01234567";
    private const string UserToken = "wn_usr_0123456789abcdef0123456789abcdef";

    private readonly FakeHttpText _http = new();
    private readonly FakeAppDataStore _data = new();
    private readonly FakeProcessStarter _starter = new();
    private readonly CompanionSettingsStore _settings;

    public AccountTests()
    {
        _settings = new CompanionSettingsStore(_data, new FakeSecretProtector());
        // Every test shares this handshake reply, and its session id feeds the poll and login
        // URLs.
        _http.Reply($"{Site}/api/auth?action=handshake_create",
            $"{{\"session\":\"{Session}\",\"confirm\":\"4821\",\"providers\":[\"google\"]}}");
    }

    /// <summary>
    /// The final callback returns a completed task at once, so the flow never waits on it.
    /// </summary>
    private SignInFlow Flow() => new(new SiteApi(_http), _settings, _starter, new FakeGameActivity(), new FakeClock(),
        (_, _) => Task.CompletedTask);

    [Fact]
    public async Task Sign_in_goes_from_the_handshake_to_a_stored_protected_token()
    {
        _http.Reply($"{Site}/api/auth?action=handshake_poll&session={Session}",
            $"{{\"status\":\"completed\",\"token\":\"{UserToken}\",\"displayName\":\"Ann\"}}");
        string? shown = null;

        var result = await Flow().RunAsync("google", code => shown = code, CancellationToken.None);

        Assert.Equal(SignInStatus.Completed, result.Status);
        Assert.Equal("4821", shown);
        // Exactly one process start, the provider login URL carrying the session.
        Assert.StartsWith($"{Site}/api/auth?action=login&provider=google&session={Session}", Assert.Single(_starter.Started));
        Assert.Equal(UserToken, _settings.Load().Token);
        // The settings file holds only the protected form, and Load turns it back into the token.
        Assert.DoesNotContain(UserToken, _data.ReadText(CompanionSettingsStore.FileName));
    }

    [Fact]
    public async Task An_expired_sign_in_session_is_reported_and_nothing_is_saved()
    {
        // A 410 status on the poll ends the flow as Expired, with nothing paired.
        _http.Reply($"{Site}/api/auth?action=handshake_poll&session={Session}", "", 410);

        var result = await Flow().RunAsync("google", _ => { }, CancellationToken.None);

        Assert.Equal(SignInStatus.Expired, result.Status);
        Assert.False(_settings.Load().IsPaired);
    }

    [Fact]
    public async Task Sync_sends_the_library_only_when_a_token_is_on_file()
    {
        var games = new List<DetectedGame> { new() { Id = "steam-570", Title = "Dota 2", Launcher = "steam", AppId = "570" } };
        var sync = new SyncService(new SiteApi(_http), _settings, () => games, new FakeGameActivity(), new FakeClock());
        _http.Reply($"{Site}/api/companion-sync", "{\"ok\":true,\"count\":1}");

        // With no credential stored, sync returns NotSignedIn and sends no sync request.
        Assert.Equal(SyncStatus.NotSignedIn, (await sync.SyncAsync(userInitiated: true)).Status);
        Assert.DoesNotContain(_http.Requests, r => r.Url.EndsWith("/api/companion-sync"));

        // The pairing code is passed with spaces around it and still lets the next sync go
        // through.
        new AccountActions(_settings).SavePairingCode(" wn_comp_0123456789abcdef01234567 ");
        var sent = await sync.SyncAsync(userInitiated: true);

        Assert.Equal(SyncStatus.Sent, sent.Status);
        // The sent JSON carries the game's launch link built from its app id.
        Assert.Contains("\"steam://rungameid/570\"", _http.Requests.Last().Json);
        Assert.True(_settings.Load().LastSyncOk);
    }

    [Fact]
    public void Imports_the_older_companion_sign_in_and_refuses_an_unreadable_one()
    {
        var config = new FakeCompanionConfigSource
        {
            Text = $"{{\"token\":\"{new FakeSecretProtector().Protect(UserToken)}\",\"mutedGames\":[\"Dota 2\"]}}"
        };
        var imported = 0;
        var import = new ImportFromCompanion(config, new FakeSecretProtector(), _settings, () => imported++);

        // The token is unprotected with the same fake protector and the muted list carries over.
        // The callback runs once.
        Assert.True(import.Import().Ok);
        Assert.Equal(UserToken, _settings.Load().Token);
        Assert.True(_settings.Load().IsGameMuted("Dota 2"));
        Assert.Equal(1, imported);

        // A plain, unprotected token is refused with the fixed failure message.
        config.Text = $"{{\"token\":\"{UserToken}\"}}";
        Assert.Equal(ImportFromCompanion.FailMessage, import.Import().Message);
    }
}
