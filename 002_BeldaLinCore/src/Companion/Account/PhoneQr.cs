using System;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaLin.Core.Companion.Account
{
    /// <summary>The answer to "make me a phone code", ready to show as a QR picture.</summary>
    public record PhoneQrResult(bool Ok, string Url, string Message);

    /// <summary>
    /// Asks the site for a one-time phone QR address and reports it ready to show, or a short reason it
    /// could not.
    /// </summary>
    public class PhoneQrService
    {
        /// <summary>Five minutes, one use. After that a fresh code has to be made.</summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

        private readonly ISiteApi _api;
        private readonly CompanionSettingsStore _store;

        /// <summary>Builds the service over the site API and the on-disk settings.</summary>
        public PhoneQrService(ISiteApi api, CompanionSettingsStore store)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Calls the site create step and returns the address to turn into a QR picture. Needs an
        /// account token already on file. Never throws on a network or site problem, it reports one short line instead.
        /// </summary>
        public async Task<PhoneQrResult> CreateAsync(CancellationToken ct = default)
        {
            // A pairing-code token is not enough here; only the account token shape unlocks the
            // phone code.
            CompanionSettings settings = _store.Load();
            if (!AccountRules.IsValidUserToken(settings.Token))
            {
                return new PhoneQrResult(false, null, "Sign in with a site account to use the phone QR.");
            }

            try
            {
                QrCodeApiResult response = await _api.GetQrCodeAsync(settings.Token, ct).ConfigureAwait(false);
                // A revoked token is the one site error that changes saved state; every other
                // failure only reports a line.
                if (response.Error == "token_revoked")
                {
                    // Only clear the token when no other copy of the app has replaced it meanwhile.
                    CompanionSettings fresh = _store.Load();
                    if (fresh.Token == settings.Token)
                    {
                        fresh.Token = null;
                        fresh.UserDisplayName = null;
                        // The sync cache goes with the token, so a later sign-in sends the whole
                        // library fresh.
                        SignInFlow.ClearSyncState(fresh);
                        fresh.LastSyncError = "Sign-in expired or revoked. Sign in again.";
                        _store.Save(fresh);
                    }

                    return new PhoneQrResult(false, null, "Sign-in expired or revoked. Sign in again.");
                }

                // The site's code is checked again locally; a reply with Ok but a malformed code
                // is reported as a failure.
                string url = response.Ok && response.Code != null
                    ? AccountRules.BuildQrPairUrl(settings.SiteUrl, response.Code)
                    : null;
                return url == null
                    ? new PhoneQrResult(false, null, response.Message ?? "Couldn't make a phone code. Try again.")
                    : new PhoneQrResult(true, url, "Works once, for 5 minutes.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes back to the caller; every other exception becomes the generic
                // retry line.
                throw;
            }
            catch
            {
                return new PhoneQrResult(false, null, "Couldn't make a phone code. Try again.");
            }
        }
    }
}
