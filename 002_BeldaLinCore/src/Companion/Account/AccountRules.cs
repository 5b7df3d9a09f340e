using System;
using System.Text;
using System.Text.RegularExpressions;

namespace BeldaLin.Core.Companion.Account
{
    /// <summary>
    /// Pure checks for the account and pairing step, kept free of the network so they stay simple to test.
    /// A value that fails a check never reaches the site and never shows in the form.
    /// </summary>
    public static class AccountRules
    {
        /// <summary>A display name is shown on cards and in the form, so it is short and plain.</summary>
        public const int MaxDisplayNameLength = 60;

        /// <summary>
        /// Every pattern check gets a quarter-second cap, so a long or hostile paste cannot hold
        /// the caller in the regex engine.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);

        private static bool Match(string value, string pattern)
        {
            // Null and empty fail every check here, so each Is* method is false for them without a
            // pattern of its own.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            try
            {
                // CultureInvariant keeps the ranges like a-f and 0-9 from shifting with the user's
                // locale.
                return Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant, Timeout);
            }
            catch (RegexMatchTimeoutException)
            {
                // A check that runs out of time counts as a failed match, never as an error the
                // caller has to catch.
                return false;
            }
        }

        /// <summary>A login route is a known provider name, nothing else.</summary>
        public static bool IsValidProvider(string provider)
        {
            // The \z anchor, not $, is used throughout: $ would also accept a value ending in a
            // trailing newline.
            return Match(provider, @"^[a-z]{2,20}\z");
        }

        /// <summary>A login session from the site: 40 lower-case hex characters.</summary>
        public static bool IsValidSession(string session)
        {
            return Match(session, @"^[0-9a-f]{40}\z");
        }

        /// <summary>An account token, kept to the one shape so a paste of anything else is refused.</summary>
        public static bool IsValidUserToken(string token)
        {
            return Match(token, @"^wn_usr_[0-9a-f]{32}\z");
        }

        /// <summary>A pairing code is the older short route, still accepted by the site.</summary>
        public static bool IsValidPairingCode(string code)
        {
            return Match(code, @"^wn_comp_[0-9a-f]{24}\z");
        }

        /// <summary>A one-time phone code from the site's create step.</summary>
        public static bool IsValidQrCode(string code)
        {
            return Match(code, @"^[0-9a-f]{64}\z");
        }

        /// <summary>A four digit confirm number from the login session, shown so both screens can be matched.</summary>
        public static bool IsValidCheckCode(string code)
        {
            return Match(code, @"^[0-9]{4}\z");
        }

        /// <summary>True for either token shape, used where both routes count as being paired.</summary>
        public static bool IsValidAnyToken(string token)
        {
            // User tokens are tried first; a value can never match both shapes because the
            // prefixes differ.
            return IsValidUserToken(token) || IsValidPairingCode(token);
        }

        /// <summary>
        /// Trims what a person pastes into the code box and returns it only when it is an exact token.
        /// Returns null for anything else, so a wrong paste never goes to the network.
        /// </summary>
        public static string NormalizePairingCode(string pasted)
        {
            // A null paste stays null after the trim and then fails the check, so the result is
            // null.
            string trimmed = pasted?.Trim();
            return IsValidPairingCode(trimmed) ? trimmed : null;
        }

        /// <summary>
        /// Trims, drops control characters, and caps the length of a name pasted or sent back by the site,
        /// so nothing odd ever reaches the screen.
        /// </summary>
        public static string CleanDisplayName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                // Blank input falls back to the fixed name rather than an empty card.
                return "Gamer";
            }

            StringBuilder sb = new StringBuilder();
            foreach (char ch in name.Trim())
            {
                if (char.IsControl(ch))
                {
                    continue;
                }

                sb.Append(ch);
                // The cap counts kept characters only, so control characters skipped above do not
                // use up the 60.
                if (sb.Length >= MaxDisplayNameLength)
                {
                    break;
                }
            }

            // The second trim catches spaces left at the end by the cap, or spaces that stood next
            // to dropped control characters.
            string clean = sb.ToString().Trim();
            return clean.Length > 0 ? clean : "Gamer";
        }

        /// <summary>
        /// Builds the site's provider login URL for a chosen provider and the session the site handed out.
        /// Returns null if either value fails its check, so a bad pick never opens a browser.
        /// </summary>
        public static string BuildLoginUrl(string baseUrl, string provider, string session)
        {
            if (!IsValidProvider(provider) || !IsValidSession(session))
            {
                return null;
            }

            string baseHost = SiteApi.NormalizeBaseUrl(baseUrl);
            // Both values already passed strict checks, so the escaping leaves them unchanged; it
            // stays as a guard if the patterns ever widen.
            return baseHost + "/api/auth?action=login&provider=" + Uri.EscapeDataString(provider)
                + "&session=" + Uri.EscapeDataString(session);
        }

        /// <summary>Builds the one-time address a phone opens to join the account. Null on a rough value.</summary>
        public static string BuildQrPairUrl(string baseUrl, string code)
        {
            if (!IsValidQrCode(code))
            {
                return null;
            }

            string baseHost = SiteApi.NormalizeBaseUrl(baseUrl);
            return baseHost + "/?auth_code=" + Uri.EscapeDataString(code);
        }

        /// <summary>The page a phone can open to reach the companion pairing prompt.</summary>
        public static string BuildPairPageUrl(string baseUrl)
        {
            // No code goes into this address, so it has no check and never returns null.
            return SiteApi.NormalizeBaseUrl(baseUrl) + "/?pair=companion";
        }
    }
}
