using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BeldaLin.Core.Companion;

/// <summary>
/// Plain settings bag serialized as JSON by CompanionSettingsStore; the Token is swapped for its
/// protected form only on the copy that gets written.
/// </summary>
public class CompanionSettings
{
    /// <summary>
    /// Cap on SeenStoryUrls; Save drops the oldest entries from the front, so 650 stored URLs are
    /// trimmed to the last 600.
    /// </summary>
    public const int MaxSeenStories = 600;

    // Web app origin.
    public string SiteUrl { get; set; } = "https://app.gamefeed.example";

    // Stored protected on disk only while paired; redacted from ToString.
    public string? Token { get; set; }

    public string? UserDisplayName { get; set; }

    public bool AutoSync { get; set; } = true;
    public bool NotificationsEnabled { get; set; } = true;
    public bool QuietDuringFullscreen { get; set; } = true;

    private int _popupSeconds = 8;
    public int PopupSeconds
    {
        get => _popupSeconds;
        // Every assignment, including JSON deserialization, lands in 3..30 seconds: 1 becomes 3
        // and 45 becomes 30.
        set => _popupSeconds = Math.Clamp(value, 3, 30);
    }

    // Headline benchmark: latest story createdAt already surfaced.
    public long HeadlinesSeenUpTo { get; set; } = 0;

    // Most recent candidate library scan (manual or scheduled).
    public DateTime? LastLibraryScanAt { get; set; }

    // One-time companion note dismissed.
    public bool CompanionNoteDismissed { get; set; }

    // Last sync status.
    public DateTime? LastSyncAt { get; set; }
    public bool LastSyncOk { get; set; }
    public string? LastSyncMessage { get; set; }
    public string? LastSyncError { get; set; }
    public int LastSyncCount { get; set; }
    public string? LastSyncHash { get; set; }

    public List<string> SeenStoryUrls { get; set; } = new();

    // Per-game mute (toast suppression). Keyed by game title (case-insensitive).
    // Missing = NOT muted.
    public List<string> MutedGames { get; set; } = new();

    // Per-game remove (ignore) from the library. Missing = not ignored.
    public List<string> IgnoredGames { get; set; } = new();

    // Per-game pin to top of the library list. Missing = not pinned.
    public List<string> PinnedGames { get; set; } = new();

    // Launcher source keys turned OFF in the library. Empty = every launcher group shows.
    public List<string> DisabledLaunchers { get; set; } = new();

    // User-picked exe folders the scanner adds on top of its automatic sources.
    public List<string> CustomScanFolders { get; set; } = new();

    // Per-game last-played, ISO-8601 strings keyed by game title (case-insensitive).
    public Dictionary<string, string> GameLastPlayedIso { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    // Hardware model prefixes the user cares about ("RTX 50", "RX 9").
    public List<string> HardwareDevices { get; set; } = new();

    // Hardware brand-level tokens ("corsair", "razer").
    public List<string> HardwareBrands { get; set; } = new();

    public DateTime? HardwareScannedAt { get; set; }

    public bool ShowComingUp { get; set; } = true;

    // Library view mode: "list" or "grid". Default list.
    public string LibraryViewMode { get; set; } = "list";

    // Shortcuts view mode: "grid" or "list". Default grid.
    public string ShortcutsViewMode { get; set; } = "grid";

    // Remind once to turn off game auto-downloads after pairing.
    [JsonPropertyName("remindAutoDownloads")]
    public bool RemindAutoDownloads { get; set; } = true;

    public bool ComingUpLibraryOnly { get; set; }

    // ── Custom protocol (localhost:// deep link) ─────────────────────
    // Default OFF until the user explicitly enables the shortcut.
    public bool ProtocolEnabled { get; set; } = false;
    // The previous protocol handler command captured at enable-time, so it can be
    // restored later. null = no handler existed before.
    public string? ProtocolPreviousCommand { get; set; } = null;

    /// <summary>
    /// Derived from Token and never written to the file.
    /// </summary>
    [JsonIgnore]
    public bool IsPaired => !string.IsNullOrWhiteSpace(Token);

    /// <summary>
    /// Linear case-insensitive scan; a blank title never counts as muted.
    /// </summary>
    public bool IsGameMuted(string gameTitle)
    {
        if (string.IsNullOrWhiteSpace(gameTitle))
            return false;
        foreach (var g in MutedGames)
            if (string.Equals(g, gameTitle, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public void SetGameMuted(string gameTitle, bool muted)
    {
        if (string.IsNullOrWhiteSpace(gameTitle))
            return;
        // Removing every case variant before adding keeps at most one entry per title, so muting
        // "Doom" then "DOOM" leaves just "DOOM".
        MutedGames.RemoveAll(g => string.Equals(g, gameTitle, StringComparison.OrdinalIgnoreCase));
        if (muted)
            MutedGames.Add(gameTitle);
    }

    public bool IsGameIgnored(string gameTitle)
    {
        if (string.IsNullOrWhiteSpace(gameTitle))
            return false;
        foreach (var g in IgnoredGames)
            if (string.Equals(g, gameTitle, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public void SetGameIgnored(string gameTitle, bool ignored)
    {
        if (string.IsNullOrWhiteSpace(gameTitle))
            return;
        // Same remove-then-add pattern as mutes: one entry per title, stored in the casing of the
        // last call.
        IgnoredGames.RemoveAll(g => string.Equals(g, gameTitle, StringComparison.OrdinalIgnoreCase));
        if (ignored)
            IgnoredGames.Add(gameTitle);
    }

    public bool IsGamePinned(string gameTitle)
    {
        if (string.IsNullOrWhiteSpace(gameTitle))
            return false;
        foreach (var g in PinnedGames)
            if (string.Equals(g, gameTitle, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public void SetGamePinned(string gameTitle, bool pinned)
    {
        if (string.IsNullOrWhiteSpace(gameTitle))
            return;
        // Same remove-then-add pattern; re-pinning a title keeps one entry, moved to the end of
        // the list.
        PinnedGames.RemoveAll(g => string.Equals(g, gameTitle, StringComparison.OrdinalIgnoreCase));
        if (pinned)
            PinnedGames.Add(gameTitle);
    }

    // True when the given launcher source key is enabled. Missing from
    // DisabledLaunchers = enabled.
    public bool IsLauncherEnabled(string launcher)
    {
        // A blank key counts as enabled, so it is never filtered out.
        if (string.IsNullOrWhiteSpace(launcher))
            return true;
        foreach (var l in DisabledLaunchers)
            if (string.Equals(l, launcher, StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    // Disabled launchers are stored lower-cased; re-enabling drops the entry.
    public void SetLauncherEnabled(string launcher, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(launcher))
            return;
        DisabledLaunchers.RemoveAll(l => string.Equals(l, launcher, StringComparison.OrdinalIgnoreCase));
        // Stored lower-cased, unlike game titles, which keep the caller's casing.
        if (!enabled)
            DisabledLaunchers.Add(launcher.ToLowerInvariant());
    }

    public DateTime? GetLastPlayed(string gameTitle)
    {
        if (string.IsNullOrWhiteSpace(gameTitle))
            return null;
        // An entry that is missing, empty or unparseable all read back as null rather than
        // throwing.
        if (GameLastPlayedIso.TryGetValue(gameTitle, out var iso) &&
            !string.IsNullOrEmpty(iso) &&
            DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            return dt;
        return null;
    }

    public void SetLastPlayed(string gameTitle, DateTime dt)
    {
        if (string.IsNullOrWhiteSpace(gameTitle))
            return;
        // The dictionary is case-insensitive, so "Doom" and "DOOM" share one slot and the last
        // write wins.
        GameLastPlayedIso[gameTitle] = dt.ToString("o");
    }

    /// <summary>Copy with a replaced token (used by CompanionSettingsStore.Save).</summary>
    public CompanionSettings CopyWithToken(string? token)
    {
        // MemberwiseClone copies collection references, so each collection is replaced below;
        // saving must not touch the caller's instance.
        var clone = (CompanionSettings)MemberwiseClone();
        clone.Token = token;
        // Avoid sharing lists with the stored instance.
        clone.SeenStoryUrls = new List<string>(SeenStoryUrls);
        clone.MutedGames = new List<string>(MutedGames);
        clone.IgnoredGames = new List<string>(IgnoredGames);
        clone.PinnedGames = new List<string>(PinnedGames);
        clone.DisabledLaunchers = new List<string>(DisabledLaunchers);
        clone.CustomScanFolders = new List<string>(CustomScanFolders);
        clone.HardwareDevices = new List<string>(HardwareDevices);
        clone.HardwareBrands = new List<string>(HardwareBrands);
        // The comparer is passed again; the copy constructor would otherwise use the default
        // case-sensitive one.
        clone.GameLastPlayedIso = new Dictionary<string, string>(GameLastPlayedIso, StringComparer.OrdinalIgnoreCase);
        return clone;
    }

    public override string ToString()
    {
        // Only a few fields are listed, and the token is never printed.
        return $"CompanionSettings {{ UserDisplayName={UserDisplayName}, SiteUrl={SiteUrl}, AutoSync={AutoSync}, Notifications={NotificationsEnabled}, Token=[REDACTED] }}";
    }
}
