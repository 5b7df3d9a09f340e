using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace BeldaLin.Core.Companion.Account;

/// <summary>Result of <see cref="AccountActions"/>. UI-agnostic.</summary>
public record AccountActionResult(bool Ok, string Message);

/// <summary>
/// The tray app's account actions: save a pairing code, sign out. No UI types.
/// </summary>
public class AccountActions
{
    private readonly CompanionSettingsStore _store;

    public AccountActions(CompanionSettingsStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Normalizes and saves a pasted pairing code into settings; the code must start with wn_comp_ .
    /// </summary>
    public AccountActionResult SavePairingCode(string pasted)
    {
        var code = AccountRules.NormalizePairingCode(pasted);
        if (code == null)
            return new AccountActionResult(false,
                "That code doesn't look right. It starts with wn_comp_ followed by 24 letters and numbers.");

        var s = _store.Load();
        // Replacing the token always means clearing the old account's name and sync state, in the
        // same save.
        s.Token = code;

        // A stale name from a previous account would show until the next successful refresh
        // turns it over, so drop it now.
        s.UserDisplayName = null;

        SignInFlow.ClearSyncState(s);
        _store.Save(s);
        return new AccountActionResult(true, "Code saved.");
    }

    /// <summary>Drops the stored token. Idempotent.</summary>
    public void SignOut()
    {
        var s = _store.Load();
        // Running this again on an already signed-out store writes the same empty state, hence
        // idempotent.
        s.Token = null;
        s.UserDisplayName = null;
        SignInFlow.ClearSyncState(s);
        _store.Save(s);
    }
}

/// <summary>
/// Reads the companion app's own config.json and copies its sign-in and settings across.
/// </summary>
public class ImportFromCompanion
{
    /// <summary>The one place this is spelled.</summary>
    public const string FailMessage = "Couldn't read the companion's sign-in, sign in here instead.";

    private readonly ICompanionConfigSource _source;
    private readonly ISecretProtector _protector;
    private readonly CompanionSettingsStore _store;
    private readonly Action? _onImported;

    public ImportFromCompanion(ICompanionConfigSource source, ISecretProtector protector, CompanionSettingsStore store,
        Action? onImported = null)
    {
        // Assigned before the null checks, though a failed check throws and leaves no object
        // anyway.
        _onImported = onImported;
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>True when there's something to import from. False on any error: the menu item just won't show.</summary>
    public bool IsAvailable()
    {
        // Any exception from the source, not just I/O ones, hides the menu item.
        try { return _source.Exists(); }
        catch { return false; }
    }

    public AccountActionResult Import()
    {
        string plain;
        string? name = null;
        var muted = new List<string>();
        var ignored = new List<string>();
        var folders = new List<string>();
        var lastPlayed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Everything is read into locals first, so a failure anywhere leaves settings untouched.
        try
        {
            if (!_source.Exists()) return new AccountActionResult(false, FailMessage);
            using var doc = JsonDocument.Parse(_source.ReadAllText());
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return new AccountActionResult(false, FailMessage);
            if (!doc.RootElement.TryGetProperty("token", out var t) || t.ValueKind != JsonValueKind.String)
                return new AccountActionResult(false, FailMessage);
            // A token that cannot be unprotected throws CryptographicException, which the catch
            // turns into FailMessage.
            plain = _protector.Unprotect(t.GetString() ?? string.Empty);
            if (doc.RootElement.TryGetProperty("userDisplayName", out var n) && n.ValueKind == JsonValueKind.String)
                name = n.GetString();

            // The state worth carrying across: what the user has muted, ignored and pointed the
            // scan at. Anything in here that's unrecognisable is skipped rather than failing the import.
            ReadStrings(doc.RootElement, "mutedGames", muted);
            ReadStrings(doc.RootElement, "ignoredGames", ignored);
            ReadStrings(doc.RootElement, "customScanFolders", folders);
            if (doc.RootElement.TryGetProperty("gameLastPlayedIso", out var lp) && lp.ValueKind == JsonValueKind.Object)
                foreach (var p in lp.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                        lastPlayed[p.Name] = p.Value.GetString()!;
        }
        catch (Exception ex) when (ex is System.IO.IOException or JsonException or CryptographicException
                                       or UnauthorizedAccessException)
        {
            return new AccountActionResult(false, FailMessage);
        }

        plain = (plain ?? string.Empty).Trim();
        // Trimmed first, so stray whitespace around a pasted or stored token does not fail the
        // check.
        if (!AccountRules.IsValidAnyToken(plain)) return new AccountActionResult(false, FailMessage);

        // One write, and an additive merge rather than assignment.
        _store.Update(s =>
        {
            s.Token = plain;
            s.UserDisplayName = string.IsNullOrWhiteSpace(name) ? null : AccountRules.CleanDisplayName(name);

            SignInFlow.ClearSyncState(s);
            // The merge only adds: a game muted or ignored here stays so even if the companion's
            // config lacks it.
            foreach (var id in muted) if (!s.IsGameMuted(id)) s.SetGameMuted(id, true);
            foreach (var id in ignored) if (!s.IsGameIgnored(id)) s.SetGameIgnored(id, true);
            foreach (var f in folders)
                if (!string.IsNullOrWhiteSpace(f) && !s.CustomScanFolders.Contains(f, StringComparer.OrdinalIgnoreCase))
                    s.CustomScanFolders.Add(f);

            foreach (var (id, iso) in lastPlayed)
            {
                // The greater of the two timestamps wins.
                if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var theirs))
                    continue;
                var mine = s.GetLastPlayed(id);
                // Compared in UTC, so a local-time and a UTC stamp for the same instant do not
                // count as newer; a tie keeps ours.
                if (mine.HasValue && theirs.ToUniversalTime() <= mine.Value.ToUniversalTime()) continue;
                s.SetLastPlayed(id, theirs);
            }
        });

        // The import is already saved, so a throwing callback must not turn success into an error.
        try { _onImported?.Invoke(); } catch { }
        return new AccountActionResult(true, "Imported the companion app's sign-in and settings.");
    }

    private static void ReadStrings(JsonElement root, string name, List<string> into)
    {
        if (!root.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Array) return;
        foreach (var e in a.EnumerateArray())
            if (e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()))
                into.Add(e.GetString()!);
    }
}
