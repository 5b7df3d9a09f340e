/*
 * Builds the news page state for a WPF view from a shared news refresher snapshot and the stored
 * companion settings. ReloadFromSnapshot is the central path: it rebuilds the headline,
 * patch-note, release and digest collections, filters out muted games and then recomputes the
 * unread badge. Read and mute state is written back to the settings store, and the digest view
 * reloads whenever the selected game changes. Story cards call back into the page when clicked so
 * that seen state is saved once per story. Refreshing is blocked while a refresh runs or a game is
 * active, and a throttled background check decides whether the companion note is shown.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace BeldaLin.App.ViewModels.Companion
{
    public class NewsPageVm : ViewModelBase
    {
        private readonly NewsRefresher? _newsRefresher;
        private readonly CompanionSettingsStore? _settingsStore;
        private readonly IGameActivity? _gameActivity;
        private readonly IProcessStarter? _processStarter;

        /// <summary>
        /// Index of the active tab: 0 is headlines, 1 is patch notes, 2 is coming up. The three
        /// Is*TabSelected properties and the Select*TabCommand commands are views over this one
        /// value.
        /// </summary>
        private int _selectedTab;
        private bool _isRefreshing;
        private bool _isOffline;
        private string _offlineMessage = string.Empty;
        private int _unreadCount;

        private bool _companionRunning;
        private bool _companionNoteDismissed;
        /// <summary>
        /// Environment.TickCount64 value of the last companion check, where 0 means no check has
        /// run yet.
        /// </summary>
        private long _lastCompanionCheckTick;
        private const long CompanionCheckEveryMs = 30_000;
        private readonly Func<bool>? _companionRunningCheck;

        private DigestGameVm? _selectedDigestGame;
        private string _digestSummaryText = string.Empty;
        private bool _isSelectedGameMuted;

        public const string CompanionNote =
            "AldaBexNews Companion is also running. AldaBex Hub already includes everything it does, " +
            "so you can close or uninstall it to avoid double notifications.";

        public int SelectedTab
        {
            get => _selectedTab;
            set
            {
                // The three boolean tab properties are derived from this value, so each one is
                // re-raised; otherwise bound toggle buttons would keep showing the old tab.
                if (SetProperty(ref _selectedTab, value))
                {
                    OnPropertyChanged(nameof(IsHeadlinesTabSelected));
                    OnPropertyChanged(nameof(IsPatchNotesTabSelected));
                    OnPropertyChanged(nameof(IsComingUpTabSelected));
                }
            }
        }

        public bool IsHeadlinesTabSelected
        {
            get => SelectedTab == 0;
            set
            {
                // Assigning false is ignored, so a radio button that unchecks itself when another
                // is picked cannot reset the tab.
                if (value)
                {
                    SelectedTab = 0;
                }
            }
        }

        public bool IsPatchNotesTabSelected
        {
            get => SelectedTab == 1;
            set
            {
                if (value)
                {
                    SelectedTab = 1;
                }
            }
        }

        public bool IsComingUpTabSelected
        {
            get => SelectedTab == 2;
            set
            {
                if (value)
                {
                    SelectedTab = 2;
                }
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                // CanRefresh depends on this flag, so the refresh button's enabled state is
                // re-evaluated here.
                if (SetProperty(ref _isRefreshing, value))
                {
                    InvalidateCommands();
                }
            }
        }

        public bool IsOffline
        {
            get => _isOffline;
            set => SetProperty(ref _isOffline, value);
        }

        public string OfflineMessage
        {
            get => _offlineMessage;
            set => SetProperty(ref _offlineMessage, value);
        }

        public int UnreadCount
        {
            get => _unreadCount;
            private set
            {
                if (SetProperty(ref _unreadCount, value))
                {
                    OnPropertyChanged(nameof(UnreadCountText));
                    OnPropertyChanged(nameof(HasUnread));
                }
            }
        }

        /// <summary>
        /// Caps the badge text, for example 120 unread shows as "99+" while 42 shows as "42".
        /// </summary>
        public string UnreadCountText => UnreadCount > 99 ? "99+" : UnreadCount.ToString();
        public bool HasUnread => UnreadCount > 0;
        /// <summary>
        /// Read live from the game activity source with no change notification; the UI only sees a
        /// new value when InvalidateCommands raises CanRefresh and IsPausedBannerVisible again.
        /// </summary>
        public bool IsGameRunning => _gameActivity?.IsGameOrGameModeActive ?? false;
        public bool IsPausedBannerVisible => IsGameRunning;
        public bool CanRefresh => !IsRefreshing && !IsGameRunning;

        public DigestGameVm? SelectedDigestGame
        {
            get => _selectedDigestGame;
            set
            {
                if (SetProperty(ref _selectedDigestGame, value))
                {
                    OnSelectedDigestGameChanged();
                }
            }
        }

        public string DigestSummaryText
        {
            get => _digestSummaryText;
            set => SetProperty(ref _digestSummaryText, value);
        }

        public bool IsSelectedGameMuted
        {
            get => _isSelectedGameMuted;
            set
            {
                if (SetProperty(ref _isSelectedGameMuted, value))
                {
                    OnMuteToggled(value);
                }
            }
        }

        public string CompanionNoteText => CompanionNote;
        public bool IsCompanionNoteVisible => _companionRunning && !_companionNoteDismissed;
        public ICommand DismissCompanionNoteCommand { get; }

        public ICommand RefreshCommand { get; }
        public ICommand MarkAllReadCommand { get; }
        public ICommand SelectHeadlinesTabCommand { get; }
        public ICommand SelectPatchNotesTabCommand { get; }
        public ICommand SelectComingUpTabCommand { get; }

        public ObservableCollection<NewsStoryItemVm> Headlines { get; } = new();
        public ObservableCollection<NewsStoryItemVm> PatchNotes { get; } = new();
        public ObservableCollection<CalendarItemVm> Releases { get; } = new();
        public ObservableCollection<DigestGameVm> DigestGames { get; } = new();
        public ObservableCollection<NewsStoryItemVm> DigestStories { get; } = new();

        public NewsPageVm(
            NewsRefresher? newsRefresher = null,
            CompanionSettingsStore? settingsStore = null,
            IGameActivity? gameActivity = null,
            IProcessStarter? processStarter = null,
            Func<bool>? companionRunningCheck = null)
        {
            // Every dependency may be null, so the page still builds with empty lists and no
            // persistence; each method falls back to a fresh CompanionSettings when no store is
            // present.
            _companionRunningCheck = companionRunningCheck;
            _newsRefresher = newsRefresher;
            _settingsStore = settingsStore;
            _gameActivity = gameActivity;
            _processStarter = processStarter;

            DismissCompanionNoteCommand = new RelayCommand(DismissCompanionNote);
            // A dismissal saved in an earlier session is restored here, and
            // CheckCompanionRunningAsync then stops probing at all.
            _companionNoteDismissed = _settingsStore?.Load().CompanionNoteDismissed ?? false;

            RefreshCommand = new RelayCommand(async () => await ExecuteRefreshAsync(), () => CanRefresh);
            MarkAllReadCommand = new RelayCommand(ExecuteMarkAllRead);

            SelectHeadlinesTabCommand = new RelayCommand(() => SelectedTab = 0);
            SelectPatchNotesTabCommand = new RelayCommand(() => SelectedTab = 1);
            SelectComingUpTabCommand = new RelayCommand(() => SelectedTab = 2);

            if (_newsRefresher != null)
            {
                // Collections bound in WPF must be changed on the UI thread, so the handler queues
                // the reload on the dispatcher; with no current Application the update is dropped.
                _newsRefresher.Changed += () =>
                {
                    Application.Current?.Dispatcher?.BeginInvoke(new Action(ReloadFromSnapshot));
                };
                // Fills the page at once from the refresher's current snapshot instead of waiting
                // for the next Changed event.
                ReloadFromSnapshot();
            }

            // Fire-and-forget asynchronous check for the companion process.
            _ = CheckCompanionRunningAsync();
        }

        public async Task CheckCompanionRunningAsync()
        {
            // No probe runs without a check delegate or after the note has been dismissed, since
            // the result could not change what is shown.
            if (_companionRunningCheck == null) return;
            if (_companionNoteDismissed) return;
            long now = Environment.TickCount64;
            // Throttles probes to one per 30 000 ms; the first call always runs because the tick
            // is still 0. For example, a check at tick 100 000 followed by a call at 120 000
            // returns early, since 20 000 is under the limit.
            if (_lastCompanionCheckTick != 0 &&
                now - _lastCompanionCheckTick < CompanionCheckEveryMs)
            {
                return;
            }

            _lastCompanionCheckTick = now;
            // Runs the check delegate on the thread pool so a slow process lookup does not block
            // the caller.
            bool running = await Task.Run(_companionRunningCheck);
            // Notification is raised only when the running state actually flips.
            if (_companionRunning == running) return;

            _companionRunning = running;
            OnPropertyChanged(nameof(IsCompanionNoteVisible));
        }

        public void DismissCompanionNote()
        {
            _companionNoteDismissed = true;
            if (_settingsStore != null)
            {
                // The dismissal is persisted so the note stays hidden after a restart.
                _settingsStore.Update(s => s.CompanionNoteDismissed = true);
            }

            OnPropertyChanged(nameof(IsCompanionNoteVisible));
        }

        public async Task ExecuteRefreshAsync()
        {
            // Checks CanRefresh again because this method is public and can be called without
            // going through the command's can-execute check.
            if (_newsRefresher == null || !CanRefresh) return;
            // Setting this flag disables RefreshCommand through CanRefresh until the finally block
            // clears it.
            IsRefreshing = true;
            try
            {
                // A default token means this refresh cannot be cancelled.
                await _newsRefresher.RefreshAsync(default(CancellationToken));
                ReloadFromSnapshot();
            }
            catch
            {
                // Swallow
            }
            finally
            {
                // Runs on both success and exception so the refresh button never stays disabled.
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Marks every loaded story as seen and stores one watermark instead of per-story flags.
        /// </summary>
        public void ExecuteMarkAllRead()
        {
            var settings = _settingsStore?.Load() ?? new CompanionSettings();
            // The watermark is the newest timestamp among headlines and patch notes; digest
            // stories are flagged seen but do not raise it. For example, headlines at 1000 and
            // 2500 plus a patch note at 3000 give 3000.
            long maxTs = 0;

            foreach (var item in Headlines)
            {
                if (item.TimestampMs > maxTs) maxTs = item.TimestampMs;
                item.IsSeen = true;
            }
            foreach (var item in PatchNotes)
            {
                if (item.TimestampMs > maxTs) maxTs = item.TimestampMs;
                item.IsSeen = true;
            }
            foreach (var item in DigestStories)
            {
                item.IsSeen = true;
            }

            // With no headlines or patch notes the watermark stays 0, so nothing is saved even
            // though items are still flagged seen in memory.
            if (maxTs > 0)
            {
                NewsStore.MarkAllRead(maxTs, settings);
                _settingsStore?.Save(settings);
            }

            UpdateUnreadCount();
        }

        /// <summary>
        /// Handed to each story card as its seen callback, so a click persists the story's URL as
        /// seen and refreshes the badge.
        /// </summary>
        public void MarkStorySeen(NewsStoryItemVm story)
        {
            if (story == null) throw new ArgumentNullException(nameof(story));
            var settings = _settingsStore?.Load() ?? new CompanionSettings();
            NewsStore.MarkStorySeen(story.Url, settings);
            _settingsStore?.Save(settings);

            story.IsSeen = true;
            UpdateUnreadCount();
        }

        public void ReloadFromSnapshot()
        {
            // Without a refresher there is no snapshot, so the collections keep their current
            // contents.
            if (_newsRefresher == null) return;

            NewsSnapshot snap = _newsRefresher.Current;
            // Settings are loaded once and shared by every filter and story below, so mute and
            // seen state stay consistent across the whole rebuild.
            var settings = _settingsStore?.Load() ?? new CompanionSettings();

            IsOffline = snap.Offline;
            OfflineMessage = snap.Offline
                ? $"Couldn't reach app.feedservice.example (Last cached: {(snap.RefreshedAt?.ToLocalTime().ToString("g") ?? "Never")})"
                : string.Empty;

            // Headlines keep snapshot order; only stories from muted games are skipped.
            Headlines.Clear();
            foreach (var story in snap.Headlines)
            {
                if (settings.IsGameMuted(story.GameTitle)) continue;
                Headlines.Add(CreateStoryVm(story, settings));
            }
            PatchNotes.Clear();
            // Patch notes from every key are merged and deduplicated by URL ignoring case, and the
            // first occurrence wins. Non-patch stories and muted games are dropped before the URL
            // is recorded.
            var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var allPatchNotes = new List<NewsStory>();
            foreach (var list in snap.PatchesByKey.Values)
            {
                foreach (var story in list)
                {
                    if (!story.IsPatchNote) continue;
                    if (settings.IsGameMuted(story.GameTitle)) continue;
                    if (!seenUrls.Add(story.Url)) continue;
                    allPatchNotes.Add(story);
                }
            }
            // Sorts newest first by Timestamp, since merging the per-key lists does not keep a
            // global order.
            allPatchNotes.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));

            foreach (var story in allPatchNotes)
            {
                PatchNotes.Add(CreateStoryVm(story, settings));
            }

            Releases.Clear();
            if (snap.Releases != null)
            {
                foreach (var r in snap.Releases)
                {
                    Releases.Add(new CalendarItemVm(_processStarter)
                    {
                        GameTitle = r.GameTitle,
                        DateString = r.DateString,
                        DaysRemaining = r.DaysRemaining,
                        ImageUrl = r.ImageUrl,
                        Url = r.Url,
                        Type = r.Type
                    });
                }
            }

            // Rebuilding the digest list may re-select a game, which in turn reloads the digest
            // stories.
            PopulateDigestGames(settings);

            UpdateUnreadCount();
            // Refreshes the enabled state and the paused banner, because a reload may follow a
            // change in game activity.
            InvalidateCommands();
        }

        private void PopulateDigestGames(CompanionSettings settings)
        {
            // The selection is remembered by title because the list is rebuilt with new entry
            // objects.
            string? previousSelection = SelectedDigestGame?.Title;
            DigestGames.Clear();

            // Guards against two settings keys naming the same game with different letter case;
            // only the first entry is kept.
            var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var gameList = new List<DigestGameVm>();

            foreach (var (title, _) in settings.GameLastPlayedIso)
            {
                var lastPlayed = settings.GetLastPlayed(title);
                if (!lastPlayed.HasValue) continue;
                if (!games.Add(title)) continue;

                var detectedGame = new DetectedGame
                {
                    Title = title,
                    LastPlayed = lastPlayed.Value
                };
                gameList.Add(new DigestGameVm(detectedGame, lastPlayed.Value));
            }

            // Orders by most recent play when both entries have a date, otherwise by title
            // ignoring case.
            gameList.Sort((a, b) =>
            {
                if (a.LastPlayed.HasValue && b.LastPlayed.HasValue)
                    return b.LastPlayed.Value.CompareTo(a.LastPlayed.Value);
                return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            });

            foreach (var g in gameList)
            {
                DigestGames.Add(g);
            }

            if (DigestGames.Count > 0)
            {
                // The previous game is re-selected if it is still listed, otherwise the most
                // recently played one is chosen. A game added only through NavigateToGameDigest
                // has no last-played entry in the settings, so it disappears here and the
                // selection falls back to the first game.
                SelectedDigestGame = DigestGames.FirstOrDefault(g =>
                        string.Equals(g.Title, previousSelection, StringComparison.OrdinalIgnoreCase))
                    ?? DigestGames[0];
            }
            else
            {
                SelectedDigestGame = null;
                DigestStories.Clear();
                DigestSummaryText = "No games played recently.";
            }
        }

        /// <summary>Switches the Digest view to the specified game, adding it to the
        /// list if it isn't already there.</summary>
        public void NavigateToGameDigest(string gameTitle)
        {
            if (string.IsNullOrWhiteSpace(gameTitle)) return;

            // The title is matched ignoring case so an existing entry is reused rather than
            // duplicated.
            var existing = DigestGames.FirstOrDefault(g =>
                string.Equals(g.Title, gameTitle, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                SelectedDigestGame = existing;
                return;
            }

            // A game with no play history gets a null last-played date, which switches the summary
            // to the two-week wording. It is inserted at the top so it is visible.
            var newEntry = new DigestGameVm(new DetectedGame { Title = gameTitle }, null);
            DigestGames.Insert(0, newEntry);
            SelectedDigestGame = newEntry;
        }

        private void OnSelectedDigestGameChanged()
        {
            if (SelectedDigestGame == null)
            {
                DigestStories.Clear();
                DigestSummaryText = "Select a game to see recent updates.";
                // Goes through the property setter, and OnMuteToggled then returns early because
                // no game is selected, so nothing is saved.
                IsSelectedGameMuted = false;
                return;
            }

            var settings = _settingsStore?.Load() ?? new CompanionSettings();
            bool muted = settings.IsGameMuted(SelectedDigestGame.Title);
            // Writes the backing field directly so the mute state is shown without calling
            // OnMuteToggled, which would save settings and trigger a full reload.
            _isSelectedGameMuted = muted;
            OnPropertyChanged(nameof(IsSelectedGameMuted));

            DigestStories.Clear();
            if (_newsRefresher != null)
            {
                GameDigest digest = _newsRefresher.DigestFromCache(SelectedDigestGame.Game);
                int totalNew = digest.Total;
                string scopeText = SelectedDigestGame.LastPlayed.HasValue
                    ? $"since you last played ({FormatRelativeTime(SelectedDigestGame.LastPlayed.Value)})"
                    : "in the last two weeks";

                // Zero stories means either that nothing is new or that the game has no site file;
                // HasSiteFile picks which message is shown.
                if (totalNew == 0)
                {
                    DigestSummaryText = digest.HasSiteFile
                        ? $"Nothing new for {digest.GameTitle} {scopeText}. You're all caught up."
                        : $"{digest.GameTitle} is not tracked on AldaBexNews yet.";
                }
                else
                {
                    // Builds counts with plurals and joins them only when both are present, for
                    // example 1 patch and 3 articles give "1 patch note and 3 articles", while 2
                    // patches alone give "2 patch notes".
                    string patchText = digest.PatchCount > 0 ? $"{digest.PatchCount} patch note{(digest.PatchCount == 1 ? "" : "s")}" : "";
                    string articleText = digest.ArticleCount > 0 ? $"{digest.ArticleCount} article{(digest.ArticleCount == 1 ? "" : "s")}" : "";
                    string separator = (digest.PatchCount > 0 && digest.ArticleCount > 0) ? " and " : "";
                    DigestSummaryText = $"{digest.GameTitle}: {patchText}{separator}{articleText} {scopeText}.";

                    // Patches are listed before articles, each in the order the digest supplies
                    // them.
                    foreach (var patch in digest.RecentPatches)
                    {
                        DigestStories.Add(CreateStoryVm(patch, settings));
                    }
                    foreach (var article in digest.RecentArticles)
                    {
                        DigestStories.Add(CreateStoryVm(article, settings));
                    }
                }
            }
        }

        /// <summary>
        /// Persists the new mute state, then rebuilds everything so muted stories leave the
        /// headlines, patch notes and unread count.
        /// </summary>
        private void OnMuteToggled(bool muted)
        {
            if (SelectedDigestGame == null) return;

            var settings = _settingsStore?.Load() ?? new CompanionSettings();
            settings.SetGameMuted(SelectedDigestGame.Title, muted);
            _settingsStore?.Save(settings);

            ReloadFromSnapshot();
        }

        /// <summary>
        /// Counts only headlines; patch notes and digest stories never add to the badge. For
        /// example, three unmuted headlines with one seen give 2.
        /// </summary>
        public void UpdateUnreadCount()
        {
            var settings = _settingsStore?.Load() ?? new CompanionSettings();
            int count = 0;
            foreach (var story in Headlines)
            {
                if (!settings.IsGameMuted(story.GameTitle) && !story.IsSeen)
                {
                    count++;
                }
            }
            UnreadCount = count;
        }

        /// <summary>
        /// Nullable text fields become empty strings, seen state is looked up in the settings, and
        /// MarkStorySeen is wired as the click callback.
        /// </summary>
        public NewsStoryItemVm CreateStoryVm(NewsStory story, CompanionSettings settings)
        {
            bool seen = NewsStore.IsStorySeen(story, settings);
            return new NewsStoryItemVm(_processStarter, MarkStorySeen)
            {
                Id = story.Id,
                Title = story.Title,
                GameTitle = story.GameTitle ?? string.Empty,
                SourceName = story.SourceName ?? string.Empty,
                SourceDomain = story.SourceDomain ?? string.Empty,
                Url = story.Url,
                ImageUrl = story.ImageUrl,
                Summary = story.Summary ?? string.Empty,
                TimestampMs = story.TimestampMs,
                PublishedDate = story.PublishedDate,
                RelativeTime = FormatRelativeTime(story.PublishedDate),
                IsPatchNote = story.IsPatchNote,
                IsSeen = seen
            };
        }

        /// <summary>
        /// The optional now value lets callers fix the clock, so the result can be reproduced.
        /// </summary>
        public static string FormatRelativeTime(DateTime dateTime, DateTime? now = null)
        {
            // MinValue marks an unknown date, which shows as blank text.
            if (dateTime == DateTime.MinValue) return string.Empty;
            TimeSpan diff = (now ?? DateTime.Now) - dateTime;

            // Future dates, such as those caused by clock skew, show as "just now" instead of a
            // negative age.
            if (diff.TotalSeconds < 0) return "just now";
            if (diff.TotalMinutes < 1) return "just now";
            // Each band truncates, for example 90 minutes gives TotalHours 1.5 and so "1h ago",
            // while 45 days falls through to a month-and-day date.
            if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays < 30) return $"{(int)diff.TotalDays}d ago";
            return dateTime.ToString("MMM d");
        }

        private void InvalidateCommands()
        {
            OnPropertyChanged(nameof(CanRefresh));
            OnPropertyChanged(nameof(IsPausedBannerVisible));
            // Makes WPF re-run every command's can-execute check, including the refresh command's
            // CanRefresh check.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public class NewsStoryItemVm : ViewModelBase
    {
        private readonly IProcessStarter? _processStarter;
        private readonly Action<NewsStoryItemVm>? _onMarkedSeen;
        /// <summary>
        /// Backing field for IsSeen; IsUnread is derived from it and is re-raised whenever it
        /// changes.
        /// </summary>
        private bool _isSeen;
        private BitmapImage? _image;
        /// <summary>
        /// Set on the first read of Image so a failed or missing image is not fetched again on
        /// every binding read.
        /// </summary>
        private bool _imageAttempted;

        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string GameTitle { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        public string SourceDomain { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string? ImageUrl { get; set; }
        public string Summary { get; set; } = string.Empty;
        public long TimestampMs { get; set; }
        public DateTime PublishedDate { get; set; }
        public string RelativeTime { get; set; } = string.Empty;
        public bool IsPatchNote { get; set; }
        public bool IsSeen
        {
            get => _isSeen;
            set
            {
                if (SetProperty(ref _isSeen, value))
                {
                    OnPropertyChanged(nameof(IsUnread));
                }
            }
        }

        public bool IsUnread => !IsSeen;

        public BitmapImage? Image
        {
            get
            {
                if (!_imageAttempted)
                {
                    _imageAttempted = true;
                    _image = LoadBitmapImage(ImageUrl);
                }
                return _image;
            }
        }

        public ICommand ClickCommand { get; }

        public NewsStoryItemVm(
            IProcessStarter? processStarter = null,
            Action<NewsStoryItemVm>? onMarkedSeen = null)
        {
            _processStarter = processStarter;
            _onMarkedSeen = onMarkedSeen;
            ClickCommand = new RelayCommand(ExecuteClick);
        }

        public void ExecuteClick()
        {
            // The link is opened only when both an opener and a URL exist, but the story is marked
            // seen either way.
            if (_processStarter != null && !string.IsNullOrEmpty(Url))
            {
                SafeLink.TryOpen(Url, _processStarter);
            }

            // The callback fires only on the first unseen-to-seen change, so repeat clicks do not
            // save settings again.
            if (!IsSeen)
            {
                IsSeen = true;
                _onMarkedSeen?.Invoke(this);
            }
        }

        /// <summary>Loads an image only from a syntactically valid https:// URL.
        /// Returns null for missing or non-https sources. Failures collapse to null
        /// too, and the story card then simply renders without an image.</summary>
        private static BitmapImage? LoadBitmapImage(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            // Both the raw prefix and the parsed scheme must be https; the second check applies to
            // the URI that is actually loaded.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttps) return null;

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                // Decodes at 160 pixels wide to keep memory small for thumbnail cards.
                image.DecodePixelWidth = 160;
                // OnLoad caching reads the image data during initialisation instead of keeping the
                // source open.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                image.EndInit();
                // A frozen bitmap can be read from threads other than the one that created it.
                if (image.CanFreeze) image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Lighter read-only card for a single patch note that copies its text fields once in the
    /// constructor and opens the URL on command.
    /// </summary>
    public class RecentPatchNoteVm : ViewModelBase
    {
        private readonly IProcessStarter? _processStarter;

        public string GameTitle { get; }
        public string Title { get; }
        public string SourceName { get; }
        public string RelativeTime { get; }
        public string Url { get; }

        public ICommand OpenCommand { get; }

        public RecentPatchNoteVm(
            NewsStory story,
            IProcessStarter? processStarter = null)
        {
            if (story == null) throw new ArgumentNullException(nameof(story));
            _processStarter = processStarter;

            GameTitle = story.GameTitle ?? string.Empty;
            Title = story.Title ?? string.Empty;
            SourceName = story.SourceName ?? string.Empty;
            Url = story.Url ?? string.Empty;

            // Timestamp is read as Unix milliseconds and converted to local time before its age is
            // formatted.
            DateTime dt = DateTimeOffset.FromUnixTimeMilliseconds(story.Timestamp).LocalDateTime;
            RelativeTime = FormatRelativeTime(dt);

            OpenCommand = new RelayCommand(ExecuteOpen);
        }

        private void ExecuteOpen()
        {
            if (_processStarter == null || string.IsNullOrEmpty(Url)) return;
            SafeLink.TryOpen(Url, _processStarter);
        }

        private static string FormatRelativeTime(DateTime dt)
        {
            TimeSpan diff = DateTime.Now - dt;
            // Unlike the page formatter, ages under an hour never show below "1m ago"; 30 seconds
            // gives 0.5 minutes, raised to 1, and future times also land here as "1m ago".
            if (diff.TotalMinutes < 60) return $"{(int)Math.Max(1, diff.TotalMinutes)}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays < 30) return $"{(int)diff.TotalDays}d ago";
            return dt.ToString("MMM d");
        }

        /// <summary>
        /// Combines game and title, which helps when the card is shown in plain-text form or while
        /// debugging.
        /// </summary>
        public override string ToString() => $"{GameTitle}: {Title}";
    }
}
