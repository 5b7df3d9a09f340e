/*
 * Backs a game library page by copying the library service's game lists into observable
 * collections of row, launcher-status and filter-chip view models, and showing only rows that
 * match a launcher key and a search text. ReloadFromService rebuilds all of these from the
 * service; it runs at construction and again whenever the service raises Changed, queued onto the
 * WPF dispatcher when one is running. Changing SearchQuery or SelectedLauncherFilter re-runs only
 * the filter step. Steam rows get header art from a cache or from a background lookup capped at
 * two at a time. A side panel shows patch notes for one game, and a request counter makes sure
 * only the newest lookup writes to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.Library;
using BeldaLin.Core.Companion.PatchNotes;
using BeldaLin.Core.Abstractions;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaLin.App.ViewModels.Companion;

public class LibraryPageVm : ViewModelBase
{
    private readonly LibraryService? _libraryService;
    private readonly CompanionSettingsStore? _settingsStore;
    private readonly BeldaLin.Core.Games.IGameActivity? _gameActivity;
    private readonly IProcessStarter? _processStarter;
    private readonly NewsPageVm? _newsVm;
    private readonly SteamArt? _steamArt;
    private readonly PatchNotesService? _patchNotes;
    /// <summary>
    /// Incremented by each ShowWhatChangedAsync call; each call keeps its own value and compares it
    /// after awaiting, so a slow earlier lookup cannot overwrite the panel for a game picked later.
    /// </summary>
    private int _panelRequest;

    public ObservableCollection<LauncherFilterChipVm> FilterChips { get; } = new();
    public ObservableCollection<LauncherStatusVm> LauncherStatuses { get; } = new();
    public ObservableCollection<LibraryGameRowVm> FilteredGames { get; } = new();
    public ObservableCollection<LibraryGameRowVm> IgnoredGames { get; } = new();

    private string _searchQuery = string.Empty;
    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (SetProperty(ref _searchQuery, value))
            {
                // Re-filtering clears FilteredGames and builds new row instances, so each change
                // of search text also starts art lookups again for uncached Steam rows.
                ApplyCurrentFilter();
            }
        }
    }

    private string _selectedLauncherFilter = "all";
    public string SelectedLauncherFilter
    {
        get => _selectedLauncherFilter;
        set
        {
            if (SetProperty(ref _selectedLauncherFilter, value))
            {
                ApplyCurrentFilter();
                // The chips themselves are not rebuilt here; only their IsSelected flags are
                // synced to the new key.
                UpdateChipSelection();
            }
        }
    }

    private bool _isScanning;
    public bool IsScanning
    {
        get => _isScanning;
        set
        {
            if (SetProperty(ref _isScanning, value))
            {
                // CanRescan depends on IsScanning, so notifying and requerying here keeps the
                // rescan button disabled for the length of a scan.
                InvalidateCommands();
            }
        }
    }

    private bool _isIgnoredExpanded;
    public bool IsIgnoredExpanded
    {
        get => _isIgnoredExpanded;
        set
        {
            if (SetProperty(ref _isIgnoredExpanded, value))
            {
                OnPropertyChanged(nameof(IgnoredToggleText));
            }
        }
    }

    /// <summary>
    /// Read fresh on each access; the UI learns of a change only when InvalidateCommands raises
    /// notifications for the properties built on it.
    /// </summary>
    public bool IsGameRunning => _gameActivity?.IsGameOrGameModeActive == true;
    public bool IsPausedBannerVisible => IsGameRunning;
    public bool CanRescan => !IsScanning && !IsGameRunning;

    public int IgnoredCount => IgnoredGames.Count;
    public bool HasIgnoredGames => IgnoredGames.Count > 0;
    public string IgnoredCountText => $"({IgnoredCount})";
    public string IgnoredToggleText => IsIgnoredExpanded ? "Hide" : "Show";

    public ViewModeToggleVm ViewMode { get; }

    public string SummaryText
    {
        get
        {
            // Counts a launcher only when it is both enabled in settings and has at least one
            // game; a disabled launcher with games is not counted.
            var foundLaunchers = LauncherStatuses.Count(l => l.IsEnabled && l.IsFound);
            // Without a service this falls back to the visible row count; for example one counted
            // launcher and 12 games gives "1 launcher, 12 games".
            var totalGames = _libraryService?.Games.Count ?? FilteredGames.Count;
            return $"{foundLaunchers} launcher{(foundLaunchers == 1 ? "" : "s")}, {totalGames} game{(totalGames == 1 ? "" : "s")}";
        }
    }

    public ICommand RescanCommand { get; }
    public ICommand ToggleIgnoredCommand { get; }
    public ICommand ClearSearchCommand { get; }

    public LibraryPageVm(LibraryService? libraryService = null, CompanionSettingsStore? settingsStore = null, BeldaLin.Core.Games.IGameActivity? gameActivity = null, IProcessStarter? processStarter = null, NewsPageVm? newsVm = null, SteamArt? steamArt = null, PatchNotesService? patchNotes = null)
    {
        _patchNotes = patchNotes;
        _libraryService = libraryService;
        _settingsStore = settingsStore;
        _gameActivity = gameActivity;
        _processStarter = processStarter;
        _newsVm = newsVm;
        _steamArt = steamArt;

        // The starting mode comes from saved settings, defaulting to "list", and the callback
        // saves every later change back to the store.
        ViewMode = new ViewModeToggleVm(
            _settingsStore?.Load().LibraryViewMode ?? "list",
            (mode) =>
            {
                _settingsStore?.Update(c => c.LibraryViewMode = mode);
            });

        // CanRescan doubles as the can-execute predicate, and ExecuteRescanAsync checks it again
        // because that method is also public and can be called directly.
        RescanCommand = new RelayCommand(async () => await ExecuteRescanAsync(), () => CanRescan);
        ToggleIgnoredCommand = new RelayCommand(() => IsIgnoredExpanded = !IsIgnoredExpanded);
        ClearSearchCommand = new RelayCommand(() => SearchQuery = string.Empty);

        ClosePatchPanelCommand = new RelayCommand(() => IsPatchPanelOpen = false);
        OpenPatchNotesCommand = new RelayCommand(OpenPatchNotes);

        if (_libraryService != null)
        {
            // Changed may fire off the UI thread, so the reload is queued on the dispatcher where
            // the collections can be edited; with no application dispatcher, or one that is
            // shutting down, it reloads inline.
            _libraryService.Changed += () =>
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.HasShutdownStarted)
                    dispatcher.BeginInvoke(new Action(ReloadFromService));
                else
                    ReloadFromService();
            };
            ReloadFromService();
        }
    }

    public async Task ExecuteRescanAsync()
    {
        // Does nothing without a service, while a scan is running or while a game is active.
        if (_libraryService == null || !CanRescan) return;

        IsScanning = true;
        try
        {
            await _libraryService.ScanAsync(force: true);
            ReloadFromService();
        }
        catch
        {
            // swallow
        }
        finally
        {
            // Cleared in finally so the button comes back even when the scan throws and the error
            // is swallowed.
            IsScanning = false;
        }
    }

    public void ReloadFromService()
    {
        if (_libraryService == null) return;

        var games = _libraryService.Games;
        var ignored = _libraryService.IgnoredGames;
        // With no settings store a default settings object is used, so pin and launcher-enabled
        // checks take its values.
        var settings = _settingsStore?.Load() ?? new CompanionSettings();

        IgnoredGames.Clear();
        foreach (var g in ignored)
        {
            // Ignored rows are always built unpinned and get no header art, unlike the filtered
            // rows.
            IgnoredGames.Add(new LibraryGameRowVm(g,
                false,
                _processStarter,
                (title) => OnGameWhatChanged(title),
                onTogglePin: OnTogglePin,
                onToggleIgnore: OnToggleIgnore));
        }

        // Statuses are rebuilt before the summary notification because SummaryText counts from
        // LauncherStatuses.
        UpdateLauncherStatuses(games, settings);
        UpdateFilterChips(games);
        ApplyFilter(games, settings);
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(IgnoredCount));
        OnPropertyChanged(nameof(HasIgnoredGames));
        OnPropertyChanged(nameof(IgnoredCountText));
        InvalidateCommands();
    }

    private void UpdateLauncherStatuses(IReadOnlyList<LibraryGame> games, CompanionSettings settings)
    {
        LauncherStatuses.Clear();
        // A fixed list of eight launchers, each listed whether or not games were found; a launcher
        // key outside this list gets no status row but can still get a filter chip.
        var launchers = new (string Key, string Label)[]
        {
            ("steam", "Steam"),
            ("epic", "Epic Games"),
            ("gog", "GOG Galaxy"),
            ("battlenet", "Battle.net"),
            ("riot", "Riot Games"),
            ("ubisoft", "Ubisoft Connect"),
            ("ea", "EA App"),
            ("xbox", "Xbox")
        };

        foreach (var (key, label) in launchers)
        {
            var count = games.Count(g => string.Equals(g.Launcher, key, StringComparison.OrdinalIgnoreCase));
            var isFound = count > 0;
            var enabled = settings.IsLauncherEnabled(key);
            // The toggle callback only forwards the new enabled state to the service; the status
            // list is not rebuilt here.
            LauncherStatuses.Add(new LauncherStatusVm(key, label, enabled, isFound, count, async (l, en) =>
            {
                if (_libraryService != null)
                {
                    await _libraryService.SetLauncherEnabledAsync(l, en);
                }
            }));
        }
    }

    private void UpdateFilterChips(IReadOnlyList<LibraryGame> games)
    {
        FilterChips.Clear();
        // The "All" chip always comes first with the total game count and is selected when the
        // current filter is "all" in any letter case.
        FilterChips.Add(new LauncherFilterChipVm("all", $"All ({games.Count})", string.Equals(_selectedLauncherFilter, "all", StringComparison.OrdinalIgnoreCase), key => SelectFilter(key)));

        // Launcher names are lower-cased, null or empty ones dropped, duplicates merged and
        // sorted; for example "Steam", "steam", "EPIC" and null give "epic" then "steam".
        var distinctLaunchers = games.Select(g => g.Launcher?.ToLowerInvariant() ?? string.Empty)
                                     .Where(l => !string.IsNullOrEmpty(l))
                                     .Distinct(StringComparer.OrdinalIgnoreCase)
                                     .OrderBy(l => l);

        foreach (var launcher in distinctLaunchers)
        {
            var count = games.Count(g => string.Equals(g.Launcher, launcher, StringComparison.OrdinalIgnoreCase));
            // Other keys are capitalised on the first letter only, so "ubisoft" shows as "Ubisoft"
            // here though its status row says "Ubisoft Connect"; indexing launcher[0] is fine
            // because empty names were filtered out.
            var label = launcher switch
            {
                "steam" => "Steam",
                "epic" => "Epic Games",
                "gog" => "GOG Galaxy",
                "battlenet" => "Battle.net",
                _ => char.ToUpperInvariant(launcher[0]) + launcher[1..]
            };
            // Chip keys are the lower-cased launcher names, and selection compares them without
            // regard to case.
            FilterChips.Add(new LauncherFilterChipVm(launcher, $"{label} ({count})", string.Equals(_selectedLauncherFilter, launcher, StringComparison.OrdinalIgnoreCase), key => SelectFilter(key)));
        }
    }

    private void UpdateChipSelection()
    {
        foreach (var chip in FilterChips)
        {
            chip.IsSelected = string.Equals(chip.Key, _selectedLauncherFilter, StringComparison.OrdinalIgnoreCase);
        }
    }

    private void SelectFilter(string key)
    {
        SelectedLauncherFilter = key;
    }

    private void ApplyCurrentFilter()
    {
        // Without a service this re-filters the rows already shown, so rows removed by an earlier
        // narrower filter do not come back.
        var games = _libraryService?.Games ?? FilteredGames.Select(f => f.Game).ToList();
        var settings = _settingsStore?.Load() ?? new CompanionSettings();
        ApplyFilter(games, settings);
    }

    private void ApplyFilter(IReadOnlyList<LibraryGame> allGames, CompanionSettings settings)
    {
        FilteredGames.Clear();

        var query = allGames.AsEnumerable();

        // A null, empty or "all" key applies no launcher restriction.
        if (!string.IsNullOrEmpty(_selectedLauncherFilter) && !string.Equals(_selectedLauncherFilter, "all", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(g => string.Equals(g.Launcher, _selectedLauncherFilter, StringComparison.OrdinalIgnoreCase));
        }

        // Whitespace-only text is ignored; otherwise the trimmed text is matched as a
        // case-insensitive substring of the title or launcher, so " stea " matches every Steam
        // game.
        if (!string.IsNullOrWhiteSpace(_searchQuery))
        {
            var cleanSearch = _searchQuery.Trim();
            query = query.Where(g => g.Title.Contains(cleanSearch, StringComparison.OrdinalIgnoreCase) ||
                                     (g.Launcher?.Contains(cleanSearch, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        foreach (var g in query)
        {
            // Pin state is looked up by title from the settings loaded for this pass.
            var isPinned = settings.IsGamePinned(g.Title);
            var row = new LibraryGameRowVm(g,
                isPinned,
                _processStarter,
                (title) => OnGameWhatChanged(title),
                onTogglePin: OnTogglePin,
                onToggleIgnore: OnToggleIgnore);
            // Art is attached before the row is added, so a cached image is already set when the
            // row first appears.
            AttachArt(row);
            FilteredGames.Add(row);
        }
    }

    private void AttachArt(LibraryGameRowVm row)
    {
        // Only Steam rows with an app id get art; every other row keeps no header image.
        if (string.Equals(row.Launcher, "steam", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(row.AppId))
        {
            // A non-empty cached URL is used at once with no background work.
            if (_steamArt?.GetCached(row.Launcher, row.AppId) is { Length: > 0 } cached)
            {
                row.HeaderImageUrl = cached;
            }
            else if (_steamArt != null)
            {
                // Fire-and-forget lookup; the static semaphore allows at most two resolves at a
                // time across every instance of this page.
                _ = Task.Run(async () =>
                {
                    await ArtThrottle.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Any lookup error is dropped and the row simply stays without an image.
                        try
                        {
                            var url = await _steamArt.ResolveAsync(row.Launcher, row.AppId);
                            if (string.IsNullOrEmpty(url))
                            {
                                return;
                            }
                            // The property is set on the dispatcher thread when possible; the Func
                            // wrapper exists because the assignment expression yields the URL
                            // string.
                            var dispatcher = System.Windows.Application.Current?.Dispatcher;
                            if (dispatcher != null && !dispatcher.HasShutdownStarted)
                                dispatcher.BeginInvoke(new Func<string?>(() => row.HeaderImageUrl = url));
                            else
                                row.HeaderImageUrl = url;
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        // Released in finally so a failure or an empty URL never holds a slot.
                        ArtThrottle.Release();
                    }
                });
            }
        }
    }

    public ICommand ClosePatchPanelCommand { get; }
    public ICommand OpenPatchNotesCommand { get; }

    private bool _isPatchPanelOpen;
    public bool IsPatchPanelOpen
    {
        get => _isPatchPanelOpen;
        set => SetProperty(ref _isPatchPanelOpen, value);
    }

    private bool _isPatchLoading;
    public bool IsPatchLoading
    {
        get => _isPatchLoading;
        set => SetProperty(ref _isPatchLoading, value);
    }

    private string _patchPanelGame = string.Empty;
    public string PatchPanelGame
    {
        get => _patchPanelGame;
        set => SetProperty(ref _patchPanelGame, value);
    }

    private string _patchPanelMessage = string.Empty;
    public string PatchPanelMessage
    {
        get => _patchPanelMessage;
        // HasPatchMessage is derived from this field, so it is notified together with it.
        set { if (SetProperty(ref _patchPanelMessage, value)) OnPropertyChanged(nameof(HasPatchMessage)); }
    }

    public bool HasPatchMessage => !string.IsNullOrEmpty(_patchPanelMessage);

    private string _patchPanelTitle = string.Empty;
    public string PatchPanelTitle
    {
        get => _patchPanelTitle;
        set { if (SetProperty(ref _patchPanelTitle, value)) OnPropertyChanged(nameof(HasPatchItem)); }
    }

    public bool HasPatchItem => !string.IsNullOrEmpty(_patchPanelTitle);

    private string _patchPanelDate = string.Empty;
    public string PatchPanelDate
    {
        get => _patchPanelDate;
        set => SetProperty(ref _patchPanelDate, value);
    }

    private string _patchPanelExcerpt = string.Empty;
    public string PatchPanelExcerpt
    {
        get => _patchPanelExcerpt;
        set => SetProperty(ref _patchPanelExcerpt, value);
    }

    private string _patchPanelButtonText = "Open full patch notes";
    public string PatchPanelButtonText
    {
        get => _patchPanelButtonText;
        set => SetProperty(ref _patchPanelButtonText, value);
    }

    private string? _patchPanelUrl;
    public string? PatchPanelUrl
    {
        get => _patchPanelUrl;
        set { if (SetProperty(ref _patchPanelUrl, value)) OnPropertyChanged(nameof(HasPatchUrl)); }
    }

    public bool HasPatchUrl => !string.IsNullOrEmpty(_patchPanelUrl);

    /// <summary>
    /// Does nothing without a process starter; PatchPanelUrl may be null and is passed to SafeLink
    /// as it is.
    /// </summary>
    private void OpenPatchNotes()
    {
        if (_processStarter != null)
        {
            SafeLink.TryOpen(PatchPanelUrl, _processStarter);
        }
    }

    /// <summary>
    /// Under one day gives "Today", under two "Yesterday", under thirty whole days truncated (10.9
    /// gives "10 days ago"), else local date as abbreviated month, day and year; a future date
    /// yields negative days and so "Today".
    /// </summary>
    public static string FormatPatchDate(DateTimeOffset date, DateTimeOffset now)
    {
        var days = (now - date).TotalDays;
        if (days < 1) return "Today";
        if (days < 2) return "Yesterday";
        if (days < 30) return $"{(int)days} days ago";
        return date.ToLocalTime().ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every panel field is reset first so nothing from a previous game lingers, and the fallback
    /// URL with its button text is the default unless a found item replaces them.
    /// </summary>
    public void ApplyPatchResult(PatchNotesResult r, DateTimeOffset now)
    {
        PatchPanelTitle = string.Empty;
        PatchPanelDate = string.Empty;
        PatchPanelExcerpt = string.Empty;
        PatchPanelMessage = string.Empty;
        PatchPanelUrl = r.FallbackUrl;
        PatchPanelButtonText = "Open official news page";

        switch (r.Status)
        {
            // Found without an item falls through to the default not-found message.
            case PatchNotesStatus.Found when r.Item != null:
                // Only a found result with an item replaces the URL and button text with the
                // item's own.
                PatchPanelTitle = r.Item.Title;
                PatchPanelDate = FormatPatchDate(r.Item.Date, now);
                PatchPanelExcerpt = r.Item.Excerpt;
                PatchPanelUrl = r.Item.Url;
                PatchPanelButtonText = "Open full patch notes";
                break;
            case PatchNotesStatus.Offline:
                PatchPanelMessage = "Could not reach Steam right now. Check your connection and try again.";
                break;
            case PatchNotesStatus.NotSteam:
                // The NotSteam message depends on whether a fallback news URL was supplied.
                PatchPanelMessage = r.FallbackUrl != null
                    ? "Patch notes for this launcher are on its official news page."
                    : "No official news page is known for this launcher.";
                break;
            default:
                PatchPanelMessage = "No official patch notes found for this game.";
                break;
        }
    }

    /// <summary>
    /// Bridges the row's synchronous callback to the async method; lookup errors are caught inside
    /// ShowWhatChangedAsync.
    /// </summary>
    private async void OnGameWhatChanged(string title)
    {
        await ShowWhatChangedAsync(title);
    }

    public async Task ShowWhatChangedAsync(string title)
    {
        // The row is found by title without regard to case across visible and ignored rows; with
        // duplicate titles the first match wins.
        var row = FilteredGames.Concat(IgnoredGames)
            .FirstOrDefault(g => string.Equals(g.Title, title, StringComparison.OrdinalIgnoreCase));
        // Incremented before any await so a later click always holds a larger number than one
        // still in flight.
        var request = ++_panelRequest;

        PatchPanelGame = title;
        IsPatchPanelOpen = true;

        // With no patch-notes service or no matching row the panel shows the not-found message at
        // once.
        if (_patchNotes == null || row == null)
        {
            IsPatchLoading = false;
            ApplyPatchResult(new PatchNotesResult(PatchNotesStatus.NoneFound, null, null), DateTimeOffset.UtcNow);
            return;
        }

        IsPatchLoading = true;
        PatchPanelTitle = string.Empty;
        // A placeholder message fills the panel while loading; the URL is cleared so no stale link
        // stays clickable.
        PatchPanelMessage = "Checking the official news...";
        PatchPanelUrl = null;

        try
        {
            var r = await _patchNotes.GetAsync(row.Launcher, row.AppId);
            // A result is applied only if no newer request started while this one awaited.
            if (request == _panelRequest)
            {
                ApplyPatchResult(r, DateTimeOffset.UtcNow);
            }
        }
        catch
        {
            if (request == _panelRequest)
            {
                // Any failure is shown as Offline, with a fallback news URL built from the row's
                // launcher and app id.
                ApplyPatchResult(new PatchNotesResult(PatchNotesStatus.Offline, null, PatchNotesService.FallbackUrl(row.Launcher, row.AppId)), DateTimeOffset.UtcNow);
            }
        }
        finally
        {
            // Only the newest request clears the loading flag, so an older one finishing cannot
            // hide a spinner still in use.
            if (request == _panelRequest)
            {
                IsPatchLoading = false;
            }
        }
    }

    /// <summary>
    /// Forwards the pin change to the service; without a service the click has no effect.
    /// </summary>
    private async Task OnTogglePin(string title, bool pinned)
    {
        if (_libraryService != null)
        {
            await _libraryService.PinGameAsync(title, pinned);
        }
    }

    /// <summary>
    /// Forwards the ignore change to the service; without a service the click has no effect.
    /// </summary>
    private async Task OnToggleIgnore(string title, bool ignored)
    {
        if (_libraryService != null)
        {
            await _libraryService.IgnoreGameAsync(title, ignored);
        }
    }

    /// <summary>
    /// Raises notifications for the properties built on scan and game state and asks WPF to requery
    /// every command's can-execute.
    /// </summary>
    private void InvalidateCommands()
    {
        OnPropertyChanged(nameof(CanRescan));
        OnPropertyChanged(nameof(IsPausedBannerVisible));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Static, so the two-slot limit on art lookups is shared by all instances of this view model.
    /// </summary>
    private static readonly SemaphoreSlim ArtThrottle = new(2, 2);
}
