using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;

namespace BeldaLin.Core.Companion.Account
{
    /// <summary>How the account sign-in ended.</summary>
    public enum SignInStatus
    {
        /// <summary>A token came back and the account is now on file.</summary>
        Completed,
        /// <summary>The site refused or never answered. Nothing was saved.</summary>
        Failed,
        /// <summary>The five minute window ran out before the site said yes. Nothing was saved.</summary>
        TimedOut,
        /// <summary>The site no longer recognised the sign-in. Nothing was saved.</summary>
        Expired,
        /// <summary>
        /// The caller's token was cancelled during the create step or the wait. Nothing was saved.
        /// </summary>
        Cancelled
    }

    /// <summary>The outcome of one sign-in attempt, shown as one short line.</summary>
    public record SignInResult(SignInStatus Status, string Message, string DisplayName = null);

    /// <summary>
    /// Walks the account sign-in described by the site: fetch the enabled providers, create a login
    /// session, open a provider page in the default browser, show the site's confirm number so the
    /// user can match it on both screens, then poll until the site hands back the signed in token,
    /// stops it, or a five minute window runs out. The token is saved through
    /// <see cref="CompanionSettingsStore"/>. Nothing is opened or polled while a game runs.
    /// </summary>
    public class SignInFlow
    {
        /// <summary>How often the site is asked while waiting.</summary>
        public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        /// <summary>The longest the flow waits for a yes before it reports a timeout.</summary>
        public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(5);

        private readonly ISiteApi _api;
        private readonly CompanionSettingsStore _store;
        private readonly IProcessStarter _starter;
        private readonly IGameActivity _game;
        private readonly IClock _clock;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        /// <summary>
        /// Creates the flow. <paramref name="delay"/> defaults to a real wait; it is injected so the
        /// test can run the loop without waiting five minutes.
        /// </summary>
        public SignInFlow(ISiteApi api, CompanionSettingsStore store, IProcessStarter starter,
            IGameActivity game, IClock clock, Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _starter = starter ?? throw new ArgumentNullException(nameof(starter));
            _game = game ?? throw new ArgumentNullException(nameof(game));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // The default wait passes the token along, so cancelling stops a poll wait at once.
            _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
        }

        /// <summary>
        /// Asks the site which login routes are switched on right now, lower cased, deduplicated and
        /// capped at eight. Returns an empty list on any failure so the window can show its own
        /// "switched off" message instead of an error.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetProvidersAsync(CancellationToken ct = default)
        {
            try
            {
                ProvidersApiResult reply = await _api.GetProvidersAsync(ct).ConfigureAwait(false);
                // A null provider list with Ok set would throw inside Clean, and the catch below
                // turns that into an empty list.
                return reply.Ok ? Clean(reply.Providers) : (IReadOnlyList<string>)Array.Empty<string>();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Trims and lower-cases the names, keeps only those that pass the provider check, drops
        /// duplicates and keeps at most eight.
        /// </summary>
        private static List<string> Clean(IEnumerable<string> names)
        {
            // Lower-casing comes before the check and the dedupe, so "Steam" and "steam " count as
            // one entry.
            return names.Select(p => (p ?? string.Empty).Trim().ToLowerInvariant())
                       .Where(AccountRules.IsValidProvider)
                       .Distinct()
                       .Take(8)
                       .ToList();
        }

        /// <summary>
        /// Runs one sign-in attempt end to end, refusing to open the browser while a game runs, calling
        /// <paramref name="onCheckCode"/> with the site's four digit confirm number so the caller can
        /// show it, and returning once the account is on file, the attempt is cancelled, the site
        /// refuses, or the window runs out. Never throws for any of those cases. Nothing is saved
        /// unless the site returns a token that passes the local shape check.
        /// </summary>
        public async Task<SignInResult> RunAsync(string provider, Action<string> onCheckCode, CancellationToken ct)
        {
            // The choice is normalised the same way Clean treats the site's list, so the Contains
            // test below compares like with like.
            string chosen = (provider ?? string.Empty).Trim().ToLowerInvariant();
            if (!AccountRules.IsValidProvider(chosen))
            {
                return new SignInResult(SignInStatus.Failed, "That sign-in option isn't available.");
            }

            // The game check runs before any network call, so nothing starts and no browser opens
            // mid-game.
            if (_game.IsGameRunning)
            {
                return new SignInResult(SignInStatus.Failed, "Sign-in is paused while a game is running.");
            }

            try
            {
                HandshakeStartApiResult start = await _api.CreateHandshakeAsync(ct).ConfigureAwait(false);
                if (!start.Ok || !AccountRules.IsValidSession(start.Session))
                {
                    return new SignInResult(SignInStatus.Failed,
                        start.Ok ? "The site sent an unexpected sign-in reply." : (start.Message ?? "Could not start the sign-in."));
                }

                // Only a route the site lists as switched on for this session is opened.
                List<string> enabled = Clean(start.Providers);
                if (!enabled.Contains(chosen))
                {
                    return new SignInResult(SignInStatus.Failed,
                        "That sign-in option isn't switched on yet. Pick another one, or pair with a code.");
                }

                string session = start.Session;
                string url = AccountRules.BuildLoginUrl(_store.Load().SiteUrl, chosen, session);
                // A URL that is null or fails to open stops the attempt before any polling, so no
                // session is left waiting on screen.
                if (url == null || !SafeLink.TryOpen(url, _starter))
                {
                    return new SignInResult(SignInStatus.Failed, "Couldn't open your browser for the sign-in.");
                }

                // A missing or odd confirm number is not shown, but the sign-in goes on without
                // it.
                if (AccountRules.IsValidCheckCode(start.Confirm))
                {
                    onCheckCode?.Invoke(start.Confirm);
                }

                // The deadline uses the injected clock, and so does the loop test, so a test can
                // move time forward without waiting.
                DateTime deadline = _clock.UtcNow + MaxWait;
                int errorsInARow = 0;
                while (_clock.UtcNow < deadline)
                {
                    // Cancellation is checked on both sides of the wait, so a cancel never starts
                    // another poll.
                    ct.ThrowIfCancellationRequested();
                    await _delay(PollInterval, ct).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();

                    // The site is not asked while a game runs; the wait still counts toward the deadline.
                    if (_game.IsGameRunning)
                    {
                        continue;
                    }

                    HandshakePollApiResult poll = await _api.PollHandshakeAsync(session, ct).ConfigureAwait(false);
                    if (poll.Expired)
                    {
                        return new SignInResult(SignInStatus.Expired, "The sign-in expired. Try again.");
                    }

                    // Five failed polls in a row end the attempt; one good reply sets the count
                    // back to zero.
                    if (!poll.Ok)
                    {
                        if (++errorsInARow >= 5)
                        {
                            return new SignInResult(SignInStatus.Failed,
                                "The site keeps refusing the sign-in check. Try again later.");
                        }

                        continue;
                    }

                    errorsInARow = 0;
                    // Ok is already known to be true here. A pending reply or one without a token
                    // just waits for the next round.
                    if (poll.Ok && !poll.Pending && poll.Token != null)
                    {
                        // The token must match the account shape locally; a pairing-code shape
                        // from this step is refused and not saved.
                        if (!AccountRules.IsValidUserToken(poll.Token))
                        {
                            // The site is answering with something this copy of the app will not take.
                            return new SignInResult(SignInStatus.Failed,
                                "The site sent a sign-in we can't use. Nothing was saved.");
                        }

                        string name = AccountRules.CleanDisplayName(poll.DisplayName);
                        SaveSignIn(poll.Token, name);
                        return new SignInResult(SignInStatus.Completed, "Signed in as " + name + ".", name);
                    }
                }

                return new SignInResult(SignInStatus.TimedOut, "The sign-in wasn't finished in time. Try again.");
            }
            catch (OperationCanceledException)
            {
                return new SignInResult(SignInStatus.Cancelled, "Sign-in cancelled.");
            }
            catch (Exception)
            {
                // Any other error, including a broken reply, becomes one generic line and never
                // throws to the caller.
                return new SignInResult(SignInStatus.Failed, "Sign-in failed. Try again later.");
            }
        }

        /// <summary>
        /// Stores a new token and clears every bit of state tied to the old one. The library sync cache
        /// in particular would otherwise make the next sync skip, because a new token arrives with the
        /// same library hash as before. Clearing it forces one fresh, full send to the new account.
        /// </summary>
        private void SaveSignIn(string token, string displayName)
        {
            CompanionSettings s = _store.Load();
            s.Token = token;
            s.UserDisplayName = displayName;
            ClearSyncState(s);
            _store.Save(s);
        }

        /// <summary>
        /// Used by sign-in and by both revoked-token paths so that all three clear the same set of
        /// fields.
        /// </summary>
        internal static void ClearSyncState(CompanionSettings s)
        {
            s.LastSyncAt = null;
            s.LastSyncOk = false;
            s.LastSyncMessage = null;
            s.LastSyncError = null;
            s.LastSyncCount = 0;
            s.LastSyncHash = null;
        }
    }
}
