using System.Text.RegularExpressions;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion.Library;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;
using BeldaLin.Core.SystemMonitor;

namespace BeldaLin.Core.Companion.Updates;

/// <summary>
/// Lists the library games whose launcher has an update waiting. Steam says so in each
/// <c>appmanifest_&lt;id&gt;.acf</c> (state flags, build ids, download counters); each row carries the
/// game's newest patch note from the news snapshot. Nothing is read while a game or Game Mode runs.
/// </summary>
public class UpdateDetector
{
    /// <summary>
    /// This matches "key" "value" pairs at any nesting depth, and values cannot contain a quote.
    /// The 250 ms timeout throws RegexMatchTimeoutException, and Probe then skips that manifest.
    /// </summary>
    private static readonly Regex KeyValue = new("\"(\\w+)\"\\s+\"([^\"]*)\"",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    private readonly LibraryService _library;
    private readonly NewsRefresher _news;
    private readonly CompanionSettingsStore _settingsStore;
    private readonly IGameActivity _gameActivity;
    private readonly IRegistry _registry;
    private readonly IFileSystem _fileSystem;
    private readonly ILogSink _log;
    /// <summary>
    /// The list is replaced whole and never changed in place. A reader therefore sees either the
    /// old list or the new one.
    /// </summary>
    private volatile IReadOnlyList<WaitingUpdate> _updates = Array.Empty<WaitingUpdate>();

    public event Action? Changed;

    public IReadOnlyList<WaitingUpdate> Updates => _updates;

    public DateTime? LastCheckAt { get; private set; }

    public UpdateDetector(LibraryService library, NewsRefresher news, CompanionSettingsStore settingsStore,
        IGameActivity gameActivity, IRegistry registry, IFileSystem fileSystem, ILogSink log)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _news = news ?? throw new ArgumentNullException(nameof(news));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public static string FormatSize(long bytes) => MonitorFormat.Bytes(bytes);

    /// <param name="forceProbe">Every check probes afresh; the callers ask for it by this name.</param>
    public async Task CheckAsync(bool forceProbe = false, CancellationToken ct = default)
    {
        // While a game or Game Mode is active, no disk is read. The list and LastCheckAt stay as
        // they are, and Changed is not raised.
        if (_gameActivity.IsGameOrGameModeActive) return;

        List<WaitingUpdate> found;
        try
        {
            // ct is checked only before Probe starts. Probe itself never observes it.
            found = await Task.Run(Probe, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller. Only other failures are logged and swallowed.
            throw;
        }
        catch (Exception ex)
        {
            // The previous list stays; the next check tries again.
            _log.Log("Warn", $"UpdateDetector: the update check failed: {ex.Message}");
            return;
        }

        // The list is stored before the timestamp and the event, so Changed handlers read the new
        // list.
        _updates = found;
        LastCheckAt = DateTime.UtcNow;
        Changed?.Invoke();
    }

    private List<WaitingUpdate> Probe()
    {
        var result = new List<WaitingUpdate>();
        var settings = _settingsStore.Load();
        // With Steam turned off the result is empty. CheckAsync then replaces any earlier list
        // with it.
        if (!settings.IsLauncherEnabled("steam")) return result;

        // Ignored games and disabled launchers are already out of Games.
        var games = new Dictionary<string, LibraryGame>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first library game for each app id. A later game with the same id is
        // ignored.
        foreach (var g in _library.Games)
            if (string.Equals(g.Launcher, "steam", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(g.AppId))
                games.TryAdd(g.AppId, g);
        if (games.Count == 0) return result;

        var steam = new SteamScanner(_registry, _fileSystem);
        var steamPath = steam.GetSteamPath();
        if (string.IsNullOrEmpty(steamPath)) return result;

        foreach (var libraryFolder in steam.GetLibraryFolders(steamPath))
        {
            var steamApps = Path.Combine(libraryFolder, "steamapps");
            if (!_fileSystem.DirectoryExists(steamApps)) continue;
            foreach (var manifest in _fileSystem.GetFiles(steamApps, "appmanifest_*.acf"))
            {
                SteamManifestState? state;
                try { state = ReadManifest(_fileSystem.ReadAllText(manifest)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RegexMatchTimeoutException)
                { continue; }
                // The first library folder holding the app wins, as in the library scan.
                if (state == null || !state.NeedsUpdate || !games.Remove(state.AppId, out var game)) continue;
                // Remove takes the app out of games once it is listed. A copy of its manifest in a
                // later folder then finds nothing, so each app appears at most once.
                result.Add(ToWaitingUpdate(state, game, settings));
            }
        }
        return result;
    }

    /// <summary>The manifest's top-level values; the first occurrence of a key wins.</summary>
    internal static SteamManifestState? ReadManifest(string acf)
    {
        // TryAdd keeps the first occurrence in the text, so a same-named key inside a later nested
        // section does not override it.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in KeyValue.Matches(acf))
            values.TryAdd(m.Groups[1].Value, m.Groups[2].Value);
        // A manifest without an appid yields null and is skipped. Numbers that fail to parse read
        // as 0.
        if (!values.TryGetValue("appid", out var appId) || string.IsNullOrEmpty(appId)) return null;
        return new SteamManifestState
        {
            AppId = appId,
            Name = values.GetValueOrDefault("name"),
            BuildId = values.GetValueOrDefault("buildid"),
            TargetBuildId = values.GetValueOrDefault("TargetBuildID"),
            StateFlags = int.TryParse(values.GetValueOrDefault("StateFlags"), out var flags) ? flags : 0,
            BytesToDownload = long.TryParse(values.GetValueOrDefault("BytesToDownload"), out var total) ? total : 0,
            BytesDownloaded = long.TryParse(values.GetValueOrDefault("BytesDownloaded"), out var done) ? done : 0,
        };
    }

    private WaitingUpdate ToWaitingUpdate(SteamManifestState state, LibraryGame game, CompanionSettings settings)
    {
        var note = NewestPatchNote(game.Title, settings);
        // Kind and BytesRemaining come from the manifest. The note fields stay null, with
        // NotesTimestamp 0, when no patch note is found.
        return new WaitingUpdate
        {
            Key = game.Id,
            Title = game.Title,
            Launcher = game.Launcher,
            AppId = state.AppId,
            Kind = state.IsDownloading ? "downloading" : "update",
            BytesRemaining = state.BytesRemaining,
            Paused = state.Paused,
            NotesTitle = note?.Title,
            NotesUrl = note?.Url,
            NotesSource = note?.SourceName,
            NotesTimestamp = note?.TimestampMs ?? 0,
            Game = game,
        };
    }

    private NewsStory? NewestPatchNote(string title, CompanionSettings settings)
    {
        // A muted game gets no patch note, even when notes exist for it.
        if (settings.IsGameMuted(title)) return null;
        var key = SiteKeys.KeyForTitle(title);
        if (string.IsNullOrEmpty(key) || !_news.Current.PatchesByKey.TryGetValue(key, out var notes) || notes == null)
            return null;
        // Only notes that carry a web link count, and the newest by Timestamp is taken. The result
        // is null when none are left.
        return notes.Where(n => n != null && SiteApi.IsWebLink(n.Url)).MaxBy(n => n.Timestamp);
    }
}
