using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion.Account
{
    /// <summary>How a sync attempt ended, shown as one short line.</summary>
    public enum SyncStatus
    {
        /// <summary>
        /// The site accepted the list. The outcome carries the count it reported.
        /// </summary>
        Sent,
        /// <summary>This sign-in is no longer valid on the site and has been cleared.</summary>
        TokenRevoked,
        /// <summary>No account token is on file.</summary>
        NotSignedIn,
        /// <summary>A game is running, so nothing was sent.</summary>
        PausedGame,
        /// <summary>The library has not changed and the last send is still recent enough.</summary>
        SkippedUnchanged,
        /// <summary>Auto-sync is switched off in settings.</summary>
        SkippedAutoOff,
        /// <summary>
        /// The site refused or could not be reached. The time of the attempt is still recorded.
        /// </summary>
        Failed
    }

    /// <summary>Result of one sync attempt, shown verbatim in the window.</summary>
    public record SyncOutcome(SyncStatus Status, string Message, int Count = 0);

    /// <summary>
    /// Sends the locally detected library to the site under the saved account token, on a timer.
    /// The token is never logged and never written into outcome text. A sign-in the site no longer
    /// recognises is removed from the settings file right away, so the window stops treating this
    /// copy as signed in. Sending is skipped while a game runs and while the library is unchanged.
    /// Up to 600 items are sent.
    /// </summary>
    public class SyncService : IDisposable
    {
        /// <summary>Short plain text shown after a revoked token is cleared here.</summary>
        public const string RevokedMessage = "Sign-in expired or revoked. Sign in again.";

        /// <summary>Below this age, an unchanged library is not sent again by the background sync.</summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(24);

        /// <summary>How often the timer wakes to look at the library. Cheap, and sending still waits for a change or the stale window.</summary>
        public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(30);

        private readonly ISiteApi _api;
        private readonly CompanionSettingsStore _store;
        private readonly Func<IReadOnlyList<DetectedGame>> _games;
        private readonly IGameActivity _game;
        private readonly IClock _clock;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private Timer _timer;

        /// <summary>Raised after every attempt that reaches the site, so a window can refresh its sync line.</summary>
        public event Action Changed;

        /// <summary>Builds the sync service over the live pieces the app already has.</summary>
        public SyncService(ISiteApi api, CompanionSettingsStore store, Func<IReadOnlyList<DetectedGame>> games,
            IGameActivity game, IClock clock)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _games = games ?? throw new ArgumentNullException(nameof(games));
            _game = game ?? throw new ArgumentNullException(nameof(game));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>Starts the background check once. Calling it again does nothing.</summary>
        public void Start()
        {
            if (_timer == null)
            {
                // Only the first tick waits the full 30 minutes. The returned task is dropped, and
                // AutoSyncAsync swallows its errors.
                _timer = new Timer(_ => _ = AutoSyncAsync(), null, CheckEvery, CheckEvery);
            }
        }

        /// <summary>The background entry point. An unexpected failure is swallowed, the next attempt runs later.</summary>
        public async Task AutoSyncAsync(CancellationToken ct = default)
        {
            try
            {
                await SyncAsync(userInitiated: false, ct).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Performs one sync attempt. A user asked sync always sends once there is an account token.
        /// Background sync needs <see cref="CompanionSettings.AutoSync"/>, and skips when the hash is
        /// unchanged and the last success is fresh. On success updates the outcome fields; on a revoked
        /// token clears the token under the gate.
        /// Never logs, prints, or returns the account token.
        /// </summary>
        public async Task<SyncOutcome> SyncAsync(bool userInitiated, CancellationToken ct = default)
        {
            // This check runs before the gate, so a paused call never waits behind a send already
            // under way.
            if (_game.IsGameRunning)
            {
                return new SyncOutcome(SyncStatus.PausedGame, "Sync paused while a game is running.");
            }

            // The gate keeps a timer tick and a user click from sending at the same time or saving
            // over each other.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                CompanionSettings now = _store.Load();
                if (string.IsNullOrWhiteSpace(now.Token))
                {
                    return new SyncOutcome(SyncStatus.NotSignedIn, "Sign in or pair first.");
                }

                // The 600 cap is applied before hashing, so changes past item 600 do not count as
                // a change.
                List<SyncedGameItem> list = SiteApi.BuildSyncList(_games()).Take(600).ToList();
                string hash = HashOf(list);
                if (!userInitiated)
                {
                    if (!now.AutoSync)
                    {
                        return new SyncOutcome(SyncStatus.SkippedAutoOff, "Auto-sync is off.");
                    }

                    bool changed = hash != now.LastSyncHash;
                    // A failed last attempt counts as stale, so a background sync retries at the
                    // next tick even when nothing changed.
                    bool stale = !now.LastSyncAt.HasValue || !now.LastSyncOk ||
                                 _clock.UtcNow - now.LastSyncAt.Value.ToUniversalTime() > StaleAfter;
                    if (!changed && !stale)
                    {
                        return new SyncOutcome(SyncStatus.SkippedUnchanged, "Nothing changed since the last sync.");
                    }
                }

                // The token that was sent is kept so a revoke only clears that token, not a newer
                // one.
                string sentToken = now.Token;
                SyncApiResult resp;
                try
                {
                    resp = await _api.SyncGamesAsync(sentToken, list, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // A network failure is shaped like a site refusal, so it follows the failed
                    // path and records its message.
                    resp = new SyncApiResult(false, "network_error", "Couldn't reach ElneTo. Nothing was sent.", 0, 0, null, null, 0L);
                }

                SyncOutcome outcome;
                // Settings are read again after the await, so changes made during the send are
                // kept.
                CompanionSettings fresh = _store.Load();
                if (resp.Ok)
                {
                    fresh.LastSyncAt = _clock.UtcNow;
                    fresh.LastSyncOk = true;
                    fresh.LastSyncMessage = resp.Message;
                    fresh.LastSyncError = null;
                    fresh.LastSyncCount = resp.Count;
                    fresh.LastSyncHash = hash;
                    outcome = new SyncOutcome(SyncStatus.Sent, resp.Message ?? "Sent.", resp.Count);
                }
                else if (resp.Error == "token_revoked")
                {
                    // Another copy of the app may have already cleared it, so only drop it when it still matches.
                    if (fresh.Token == sentToken)
                    {
                        fresh.Token = null;
                        fresh.UserDisplayName = null;
                        SignInFlow.ClearSyncState(fresh);
                        fresh.LastSyncError = RevokedMessage;
                    }

                    outcome = new SyncOutcome(SyncStatus.TokenRevoked, RevokedMessage);
                }
                else
                {
                    fresh.LastSyncAt = _clock.UtcNow;
                    fresh.LastSyncOk = false;
                    fresh.LastSyncError = resp.Message ?? "The sync didn't go through.";
                    outcome = new SyncOutcome(SyncStatus.Failed, fresh.LastSyncError);
                }

                // The save and the event happen for every attempt that reached this point, skips
                // excluded.
                _store.Save(fresh);
                Changed?.Invoke();
                return outcome;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// A single SHA-256 hex over the titles and routes, ordered by id, so two lists that look
        /// identical always hash the same and any change to one item changes the whole.
        /// </summary>
        public static string HashOf(IReadOnlyList<SyncedGameItem> items)
        {
            StringBuilder sb = new StringBuilder();
            // Ordinal sort by id makes the hash ignore the order the games were detected in.
            foreach (SyncedGameItem item in items.OrderBy(i => i.Id, StringComparer.Ordinal))
            {
                sb.Append(item.Id).Append('|').Append(item.Title).Append('|').Append(item.Launcher).Append('|')
                    .Append(item.AppId).Append('|').Append(item.LaunchUri).Append('|').Append(item.LastPlayedMs).Append('\n');
            }

            // The hex string is upper case. It is only compared with earlier hashes from this same
            // method.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
        }

        /// <summary>Stops the background check. Safe to call after it has already been done.</summary>
        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
