/*
 * Drives the Companion's updates screen from optional services; each one left null turns its
 * feature off instead of failing. The constructor loads tip visibility, fills launcher tips, hooks
 * the detector's and news refresher's Changed events so they reload on the UI dispatcher, then
 * loads both lists and starts a silent check unless a game is running. ExecuteCheckAsync probes,
 * then reloads both lists. ReloadUpdates rebuilds the rows and the last-checked text, while
 * ReloadPatchNotes merges, sorts, filters and dedupes stories into at most 15 rows. Row objects
 * open launcher download pages or notes links through the shared process starter.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.Updates;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace BeldaLin.App.ViewModels.Companion
{
    /// <summary>
    /// ViewModel for the Companion's Updates screen.
    /// Aggregates pending launcher updates and tracking for new patch notes.
    /// </summary>
    public class UpdatesPageVm : ViewModelBase
    {
        /// <summary>
        /// Every dependency may be null; each use below checks for null first, so a bare instance
        /// still builds and shows defaults.
        /// </summary>
        private readonly UpdateDetector? _updateDetector;
        private readonly NewsRefresher? _newsRefresher;
        private readonly CompanionSettingsStore? _settingsStore;
        private readonly IGameActivity? _gameActivity;
        private readonly IProcessStarter? _processStarter;

        private bool _isChecking;
        public bool IsChecking
        {
            get => _isChecking;
            set
            {
                // CanCheck and the paused banner derive from this flag, so the command must be
                // re-queried whenever SetProperty reports a change.
                if (SetProperty(ref _isChecking, value))
                {
                    InvalidateCommands();
                }
            }
        }

        /// <summary>
        /// Starts visible, then the constructor replaces it with the saved RemindAutoDownloads
        /// setting.
        /// </summary>
        private bool _isTipVisible = true;
        /// <summary>
        /// Stays "Up to date" until the detector has a LastCheckAt value.
        /// </summary>
        private string _lastCheckedText = "Up to date";
        public string LastCheckedText
        {
            get => _lastCheckedText;
            set => SetProperty(ref _lastCheckedText, value);
        }

        public bool IsTipVisible
        {
            get => _isTipVisible;
            set => SetProperty(ref _isTipVisible, value);
        }

        public ObservableCollection<WaitingUpdateRowVm> WaitingUpdates { get; } = new();
        public ObservableCollection<RecentPatchNoteVm> RecentPatchNotes { get; } = new();
        public ObservableCollection<LauncherTipVm> LauncherTips { get; } = new();

        /// <summary>
        /// False when no game-activity service was supplied, so checks are then never paused.
        /// </summary>
        public bool IsGameRunning => _gameActivity?.IsGameOrGameModeActive == true;

        public bool IsPausedBannerVisible => IsGameRunning;

        public bool CanCheck => !IsChecking && !IsGameRunning;

        public ICommand CheckCommand { get; }
        public ICommand DismissTipCommand { get; }

        public int WaitingCount => WaitingUpdates.Count;
        public bool HasWaitingUpdates => WaitingUpdates.Count > 0;
        /// <summary>
        /// With 3 waiting updates this gives "(3)"; with none it gives an empty string so no badge
        /// shows.
        /// </summary>
        public string WaitingCountBadge
        {
            get
            {
                if (WaitingCount <= 0)
                {
                    return string.Empty;
                }
                return $"({WaitingCount})";
            }
        }

        public UpdatesPageVm(
            UpdateDetector? updateDetector = null,
            NewsRefresher? newsRefresher = null,
            CompanionSettingsStore? settingsStore = null,
            IGameActivity? gameActivity = null,
            IProcessStarter? processStarter = null)
        {
            _updateDetector = updateDetector;
            _newsRefresher = newsRefresher;
            _settingsStore = settingsStore;
            _gameActivity = gameActivity;
            _processStarter = processStarter;

            // The command's CanExecute reads CanCheck, which is re-evaluated after
            // InvalidateCommands requests a requery.
            CheckCommand = new RelayCommand(async () => await ExecuteCheckAsync(), () => CanCheck);
            DismissTipCommand = new RelayCommand(DismissTip);

            // Without a store the defaults from a new CompanionSettings apply.
            var settings = _settingsStore?.Load() ?? new CompanionSettings();
            _isTipVisible = settings.RemindAutoDownloads;

            PopulateLauncherTips();

            if (_updateDetector != null)
            {
                // The event may fire off the UI thread, so the reload is queued on the dispatcher
                // because the bound collections must be changed there. With no application or a
                // shutting-down dispatcher it runs directly.
                _updateDetector.Changed += () =>
                {
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher != null && !dispatcher.HasShutdownStarted)
                    {
                        dispatcher.BeginInvoke(new Action(ReloadUpdates));
                    }
                    else
                    {
                        ReloadUpdates();
                    }
                };
            }

            if (_newsRefresher != null)
            {
                _newsRefresher.Changed += () =>
                {
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher != null && !dispatcher.HasShutdownStarted)
                    {
                        dispatcher.BeginInvoke(new Action(ReloadPatchNotes));
                    }
                    else
                    {
                        ReloadPatchNotes();
                    }
                };
            }

            // Fills both lists from whatever the services already hold, before any new check
            // completes.
            ReloadUpdates();
            ReloadPatchNotes();

            // Run a silent background check on load if not playing
            if (_updateDetector != null && !IsGameRunning)
            {
                // Fire-and-forget: ExecuteCheckAsync catches its own failures, so the discarded
                // task does not surface exceptions.
                _ = ExecuteCheckAsync();
            }
        }

        private void PopulateLauncherTips()
        {
            LauncherTips.Clear();
            foreach (var launcher in LaunchLinks.AllLaunchers)
            {
                LauncherTips.Add(new LauncherTipVm(launcher, _processStarter));
            }
        }

        public async Task ExecuteCheckAsync()
        {
            // The method is public and can be called outside the command, so the CanCheck guard is
            // repeated here to stop overlapping checks or checks during play.
            if (_updateDetector == null || !CanCheck)
            {
                return;
            }

            // Setting this disables the command through CanCheck until the finally block clears
            // it.
            IsChecking = true;
            try
            {
                // forceProbe is passed as true on every call made from this class.
                await _updateDetector.CheckAsync(forceProbe: true);
                ReloadUpdates();
                ReloadPatchNotes();
            }
            catch
            {
                // Background update check failure is non-fatal
            }
            finally
            {
                // Runs on success and failure alike, so a failed check never leaves the button
                // disabled.
                IsChecking = false;
            }
        }

        private void DismissTip()
        {
            IsTipVisible = false;
            if (_settingsStore != null)
            {
                // Loads the stored settings before saving, so only RemindAutoDownloads changes and
                // the other saved settings are kept.
                var settings = _settingsStore.Load();
                settings.RemindAutoDownloads = false;
                _settingsStore.Save(settings);
            }
        }

        public void ReloadUpdates()
        {
            // Rebuilt from scratch on each call, so a repeated call never duplicates rows.
            WaitingUpdates.Clear();
            if (_updateDetector != null)
            {
                foreach (var update in _updateDetector.Updates)
                {
                    WaitingUpdates.Add(new WaitingUpdateRowVm(update, _processStarter));
                }

                if (_updateDetector.LastCheckAt.HasValue)
                {
                    // LastCheckAt is compared against UtcNow. For example, 45 seconds gives "Just
                    // now", 59.9 minutes gives "59m ago" and 150 minutes gives "2h ago", because
                    // the casts truncate.
                    var span = DateTime.UtcNow - _updateDetector.LastCheckAt.Value;
                    if (span.TotalMinutes < 1)
                    {
                        LastCheckedText = "Just now";
                    }
                    else if (span.TotalMinutes < 60)
                    {
                        LastCheckedText = $"{(int)span.TotalMinutes}m ago";
                    }
                    else
                    {
                        LastCheckedText = $"{(int)span.TotalHours}h ago";
                    }
                }
            }
            // The collection raises its own change events, but these derived properties do not, so
            // they are raised by hand.
            OnPropertyChanged(nameof(WaitingCount));
            OnPropertyChanged(nameof(HasWaitingUpdates));
            OnPropertyChanged(nameof(WaitingCountBadge));
            InvalidateCommands();
        }

        public void ReloadPatchNotes()
        {
            RecentPatchNotes.Clear();
            var snapshot = _newsRefresher?.Current;
            // Settings are read on every reload so newly muted games drop out of the list.
            var settings = _settingsStore?.Load() ?? new CompanionSettings();

            if (snapshot != null)
            {
                // Pools every per-key patch group with the headlines flagged as patch notes; null
                // groups and null headlines are skipped.
                var allStories = new System.Collections.Generic.List<NewsStory>();
                if (snapshot.PatchesByKey != null)
                {
                    foreach (var group in snapshot.PatchesByKey.Values)
                    {
                        if (group != null)
                        {
                            allStories.AddRange(group);
                        }
                    }
                }

                if (snapshot.Headlines != null)
                {
                    foreach (var h in snapshot.Headlines)
                    {
                        if (h != null && h.IsPatchNote)
                        {
                            allStories.Add(h);
                        }
                    }
                }

                // Newest first, so the later URL dedupe keeps the most recent copy and the 15-item
                // cap keeps the newest stories.
                allStories.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));

                // URLs differing only in letter case count as the same story.
                var seenUrls = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var story in allStories)
                {
                    // Skips null stories, blank URLs and anything SiteApi.IsWebLink rejects, so
                    // only those links reach the open command.
                    if (story == null || string.IsNullOrWhiteSpace(story.Url) || !SiteApi.IsWebLink(story.Url))
                    {
                        continue;
                    }
                    // Stories with no game title are never filtered as muted.
                    if (!string.IsNullOrEmpty(story.GameTitle) && settings.IsGameMuted(story.GameTitle))
                    {
                        continue;
                    }
                    if (!seenUrls.Add(story.Url))
                    {
                        continue;
                    }

                    RecentPatchNotes.Add(new RecentPatchNoteVm(story, _processStarter));
                    // Stops once 15 rows are shown; stories skipped above do not count toward the
                    // limit.
                    if (RecentPatchNotes.Count >= 15)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Raises the derived flags, then asks WPF's CommandManager to re-run CanExecute on all
        /// commands.
        /// </summary>
        private void InvalidateCommands()
        {
            OnPropertyChanged(nameof(CanCheck));
            OnPropertyChanged(nameof(IsPausedBannerVisible));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// ViewModel row showing a pending update that requires installation in the official launcher.
    /// </summary>
    public class WaitingUpdateRowVm : ViewModelBase
    {
        private readonly IProcessStarter? _processStarter;

        public WaitingUpdate Update { get; }

        public string Key => Update.Key;
        public string Title => Update.Title;
        public string Launcher => Update.Launcher;
        
        public string LauncherDisplayName 
        {
            get
            {
                // Falls back to the raw launcher key when LaunchLinks has no entry or no display
                // name.
                var info = LaunchLinks.GetLauncherInfo(Launcher);
                return info?.DisplayName ?? Launcher;
            }
        }

        public string Kind => Update.Kind;
        public string Status => Update.Status;
        public string FormattedSize => Update.FormattedSize;
        
        public string Subtitle
        {
            get
            {
                // Adds the size after a middle dot only when one is known; otherwise only the
                // launcher name shows.
                if (!string.IsNullOrEmpty(FormattedSize))
                {
                    return $"{LauncherDisplayName} · {FormattedSize}";
                }
                return LauncherDisplayName;
            }
        }

        public string NotesTitle => Update.NotesTitle;
        public bool HasNotes => !string.IsNullOrEmpty(Update.NotesUrl);
        public string? NotesUrl => Update.NotesUrl;

        public ICommand OpenDownloadsCommand { get; }
        public ICommand OpenNotesCommand { get; }

        public WaitingUpdateRowVm(WaitingUpdate update, IProcessStarter? processStarter = null)
        {
            // A null update throws at once, since every property below reads through it.
            Update = update ?? throw new ArgumentNullException(nameof(update));
            _processStarter = processStarter;

            OpenDownloadsCommand = new RelayCommand(ExecuteOpenDownloads);
            OpenNotesCommand = new RelayCommand(ExecuteOpenNotes);
        }

        private void ExecuteOpenDownloads()
        {
            // Without a process starter the command does nothing rather than throw.
            if (_processStarter == null)
            {
                return;
            }
            var info = LaunchLinks.GetLauncherInfo(Launcher);
            // Opens only when the launcher is known and has a downloads URI.
            if (info != null && !string.IsNullOrEmpty(info.DownloadsUri))
            {
                LauncherLinkOpener.TryOpen(info.DownloadsUri, _processStarter);
            }
        }

        private void ExecuteOpenNotes()
        {
            // Returns without action when there is no starter or no notes URL; HasNotes uses the
            // same emptiness test.
            if (_processStarter == null || string.IsNullOrEmpty(NotesUrl))
            {
                return;
            }
            SafeLink.TryOpen(NotesUrl, _processStarter);
        }

        public override string ToString() => $"{Title} ({LauncherDisplayName})";
    }
}
