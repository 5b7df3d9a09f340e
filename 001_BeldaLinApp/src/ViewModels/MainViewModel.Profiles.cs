/*
 * Manages selection profiles: named sets of Game Mode ticks and settings. Saves them automatically
 * after edits, and holds the command handlers and watcher and timer event handlers of the main
 * view model. InitSelectionProfiles builds the profile store and the profile commands.
 * HookAutoSave subscribes to changes on the view model and on its Programs, Services and Displays
 * rows; each relevant change marks the AutoSaveGate dirty, and the gate later calls
 * SaveSelectionNow, which merges the screen's config with the active profile's stored one and
 * writes it back. Profile operations first flush any pending save to the profile being left, then
 * suspend autosave while they load another profile into the UI, so the load itself is never
 * written back as an edit. The shared state is _selectionProfiles, which is null when the store
 * could not be opened, plus _autoSave and _selectedProfile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BeldaLin.Core.Display;
using BeldaLin.Core.GameMode;
using BeldaLin.App.Audio;
using BeldaLin.Core.Platform;

namespace BeldaLin.App.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>Re-enumerate the displays while keeping the user's current
        /// choices for them.</summary>
        private void RefreshDisplaysAfterChange()
        {
            // Any exception while taking the snapshot or reloading is logged as a warning, so a
            // display change does not throw out of this method.
            try
            {
                // prior stays null when no display rows are listed yet, so LoadDisplays then
                // receives no earlier choices to carry over.
                GameModeConfig? prior = null;
                if (Displays.Count > 0)
                {
                    prior = new GameModeConfig
                    {
                        DisplayProfile = new DisplayProfile
                        {
                            Enabled = SwitchDisplayWithGameMode,
                            Displays = Displays.Select(d =>
                            {
                                // Each row's current choice (identity fields plus the mode from
                                // GetTargetMode) is copied into a DisplayTarget, the same shape a
                                // saved Game Mode display profile uses.
                                var t = new DisplayTarget
                                {
                                    DeviceName = d.DeviceName,
                                    FriendlyName = d.FriendlyName,
                                    MonitorId = d.MonitorId,
                                    Mode = d.GetTargetMode()
                                };
                                // Hdr is only set for displays that report HDR support; for
                                // example, HdrSupported false with HdrEnabled true still yields
                                // null.
                                t.Hdr = d.HdrSupported ? d.HdrEnabled : (bool?)null;
                                return t;
                            }).ToList()
                        }
                    };
                }
                // The snapshot, wrapped as a GameModeConfig with Enabled taken from
                // SwitchDisplayWithGameMode, is handed to LoadDisplays along with the fresh
                // enumeration.
                LoadDisplays(prior);
            }
            catch (System.Exception ex)
            {
                Log("Warn", "Refreshing displays failed: " + ex.Message);
            }
        }

        // Use the saved display layout selected in the list for Game Mode.
        private void UseSelectedForGameMode()
        {
            var svc = DisplayProfiles;
            var saved = svc?.Store.Get(_selectedSavedProfile?.Id);
            // Returns silently when the service or the app services are missing, nothing is
            // selected, or the store has no entry for the selected id.
            if (svc is null || saved is null || _services is null) return;

            // The saved layout is matched against the displays that are connected right now; an
            // empty result means none of its monitors could be matched, which is what the status
            // text reports.
            var targets = DisplayProfileService.ToGameModeTargets(
                saved, _services.DisplayControl.ListDisplays());
            if (targets.Count == 0)
            {
                ProfileStatus = "The monitors in that profile are not connected.";
                return;
            }

            // Enabled is forced to true, so choosing a saved layout also turns on display
            // switching for Game Mode.
            ApplyDisplayProfile(new DisplayProfile
            {
                Enabled = true,
                Displays = targets
            });
            // Writes straight away rather than waiting for the debounce, so the chosen layout is
            // stored before the confirmation text appears.
            SaveSelectionImmediately();
            ProfileStatus = $"Game Mode will use \"{saved.Name}\".";
        }

        // ── Profiles ────────────────────────────────────────────────────

        /// <summary>Profiles can only be switched while Game Mode is off and
        /// nothing is running.</summary>
        public bool CanSwitchProfile => !IsGameModeOn && !IsBusy;

        /// <summary>
        /// The text follows IsGameModeOn; OnSelfChangedForAutoSave raises its change notice
        /// whenever IsGameModeOn or IsBusy changes.
        /// </summary>
        public string ProfileToolTip
            => IsGameModeOn
                ? "Turn Game Mode OFF to switch or change profiles"
                : "Profile: each one remembers its own Game Mode ticks and settings";

        /// <summary>
        /// Rebuilt from the store by RefreshProfileList (and filled by SetPreviewProfiles at design
        /// time); each entry carries only an Id and a Name.
        /// </summary>
        public ObservableCollection<ProfileItemVm> SelectionProfiles { get; } = new();

        /// <summary>Rename/Delete apply to the SELECTED profile; Default cannot
        /// be edited.</summary>
        public bool CanEditActiveProfile =>
            CanSwitchProfile && SelectedProfile is not null && SelectedProfile.Id != "default";

        /// <summary>
        /// Set to true by BeginRename and back to false by CommitRename and by a successful profile
        /// switch.
        /// </summary>
        public bool IsRenamingProfile
        {
            get => _isRenamingProfile;
            private set => SetProperty(ref _isRenamingProfile, value);
        }

        /// <summary>
        /// Seeded with the selected profile's current name by BeginRename, then handed unchanged to
        /// the store's Rename on commit.
        /// </summary>
        public string? ProfileRenameText
        {
            get => _profileRenameText;
            set => SetProperty(ref _profileRenameText, value);
        }

        public ProfileItemVm? SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                // Reselecting the same instance does not reload the profile. RefreshProfileList
                // always creates new instances, so an item from the refreshed list passes this
                // check even when its Id matches the current one.
                if (value is null || ReferenceEquals(value, _selectedProfile)) return;

                // Game Mode state must not change while ON (or mid-operation).
                // Reject the change so the view can jump back; do NOT switch.
                if (!CanSwitchProfile)
                {
                    // The field is left unchanged but the notice is still raised, so a bound
                    // selector reads the old value back and snaps to it.
                    OnPropertyChanged(nameof(SelectedProfile));
                    return;
                }

                // The field is set before switching; if SwitchToProfile fails, its catch calls
                // RefreshProfileList, which puts the selection back on whatever the store still
                // reports as active.
                _selectedProfile = value;
                OnPropertyChanged(nameof(SelectedProfile));
                SwitchToProfile(value.Id);
            }
        }

        /// <summary>
        /// The five profile commands are assigned in InitSelectionProfiles after the store is set
        /// up, hence the null-forgiving initialisers.
        /// </summary>
        public ICommand NewProfileCommand { get; private set; } = null!;
        public ICommand DuplicateProfileCommand { get; private set; } = null!;
        public ICommand RenameProfileCommand { get; private set; } = null!;
        public ICommand CommitRenameProfileCommand { get; private set; } = null!;
        public ICommand DeleteProfileCommand { get; private set; } = null!;

        public string SaveButtonText
        {
            get => _saveButtonText;
            private set => SetProperty(ref _saveButtonText, value);
        }

        private void InitSelectionProfiles()
        {
            if (_services is null) return;
            try
            {
                // The first-run marking happens before the store is created, and the store is told
                // whether config.json already exists when it initialises itself.
                FirstRunDefaults.MarkIfFirstRun(_services.AppDataStore);

                _selectionProfiles = new BeldaLin.Core.GameMode.SelectionProfileStore(
                    _services.AppDataStore, _services.ConfigStore, _services.LogSink);
                _selectionProfiles.EnsureInitialised(
                    configJsonExists: _services.AppDataStore.Exists("config.json"));
                RefreshProfileList();
            }
            catch (Exception ex)
            {
                // On any failure the store stays null. From then on the profile methods that touch
                // it return early, and SaveSelectionNow saves straight to ConfigStore instead.
                _selectionProfiles = null;
                Log("Warn", "Profiles unavailable: " + ex.Message);
            }
            // Always defined (not only inside the try) so the buttons can never
            // silently bind to nothing; each one does nothing when the store is
            // unavailable.
            NewProfileCommand = new RelayCommand(NewProfile, () => CanSwitchProfile && _selectionProfiles is not null);
            DuplicateProfileCommand = new RelayCommand(DuplicateProfile, () => CanSwitchProfile && _selectionProfiles is not null);
            // Rename and Delete rely on CanEditActiveProfile, which already excludes Default and
            // blocks while Game Mode is on or busy. CommitRename has no guard and checks for
            // itself.
            RenameProfileCommand = new RelayCommand(BeginRename, () => CanEditActiveProfile);
            CommitRenameProfileCommand = new RelayCommand(CommitRename);
            DeleteProfileCommand = new RelayCommand(DeleteProfile, () => CanEditActiveProfile);
        }

        // ── Autosave ────────────────────────────────────────────────────
        // Game Mode settings save themselves shortly after each change.
        private static readonly HashSet<string> AutoSaveSettingNames = new()
        {
            nameof(CageEnabled), nameof(CageCoresText), nameof(SelectedPowerPlan),
            nameof(SwitchPowerPlan), nameof(TimerResolution), nameof(DisableWindowsGameMode),
            nameof(TweakUsbSuspend), nameof(TweakPcieLinkState),
            nameof(KeepCoresAwake), nameof(CpuFullSpeed), nameof(CloseDelayMs),
            nameof(SwitchDisplayWithGameMode),
        };

        public static readonly TimeSpan ScanCap = TimeSpan.FromSeconds(8);

        private void HookAutoSave()
        {
            if (_services is null) return;
            // Each MarkDirty restarts a 700 ms dispatcher debounce, after which the gate calls
            // SaveSelectionNow.
            _autoSave = new AutoSaveGate(new DispatcherDebounce(TimeSpan.FromMilliseconds(700)), SaveSelectionNow);
            // Flush before EVERY config read so nothing reads a stale file.
            _services.BeforeConfigRead = FlushAutoSaveFromAnyThread;

            // The view model's own notices go through OnSelfChangedForAutoSave, which only queues
            // a save for names in AutoSaveSettingNames.
            PropertyChanged += OnSelfChangedForAutoSave;
            // Program rows queue a save only for these four properties and service rows only for
            // IsTicked; Displays passes no names, so any change on a display row queues a save.
            HookCollection(Programs, nameof(ProcessItemVm.Mode), nameof(ProcessItemVm.ReopenAfter), nameof(ProcessItemVm.Priority), nameof(ProcessItemVm.EcoQoS));
            HookCollection(Services, nameof(ServiceItemVm.IsTicked));
            HookCollection(Displays);
        }

        private void HookCollection<T>(ObservableCollection<T> items, params string[] names) where T : INotifyPropertyChanged
        {
            void attach(T item) => item.PropertyChanged += (_, e) =>
            {
                // An empty names list means every property counts; a property not in a non-empty
                // list is ignored.
                if (names.Length == 0 || names.Contains(e.PropertyName)) QueueAutoSave();
            };
            foreach (var item in items) attach(item);
            // Rows added later get the same handler, and any change to the collection, whether an
            // add, a removal or a clear, queues a save.
            items.CollectionChanged += (_, e) =>
            {
                // NewItems is null for changes such as Remove or Reset, so only added rows are
                // hooked.
                if (e.NewItems is not null) foreach (T item in e.NewItems) attach(item);
                QueueAutoSave();
            };
        }

        private void OnSelfChangedForAutoSave(object? sender, PropertyChangedEventArgs e)
        {
            // A notice with a null PropertyName, meaning all properties changed, does not queue a
            // save.
            if (e.PropertyName is not null && AutoSaveSettingNames.Contains(e.PropertyName))
                QueueAutoSave();
            // CanSwitchProfile, CanEditActiveProfile and ProfileToolTip are computed from
            // IsGameModeOn and IsBusy, so their notices are raised here. The forwarded notices
            // come back through this handler but match neither test.
            if (e.PropertyName is nameof(IsGameModeOn) or nameof(IsBusy))
            {
                OnPropertyChanged(nameof(CanSwitchProfile));
                OnPropertyChanged(nameof(CanEditActiveProfile));
                OnPropertyChanged(nameof(ProfileToolTip));
            }
        }

        /// <summary>The screen's config merged with the active profile's saved
        /// selection: programs, system services and displays.</summary>
        public GameModeConfig BuildConfigWithSaved()
        {
            // Without a profile store, the screen's config is returned as it is, with nothing
            // merged.
            var built = BuildConfig();
            if (_selectionProfiles is null) return built;

            var saved = _selectionProfiles.LoadConfig(_selectionProfiles.ActiveId);
            // Merge receives the program paths on screen (blank ones skipped) and the service
            // names on screen. displaysLoaded is false while no display rows exist.
            return SelectionMerge.Merge(
                built,
                saved,
                Programs.Select(p => p.Path).Where(p => !string.IsNullOrWhiteSpace(p)).ToList(),
                Services.Select(s => s.Name).ToList(),
                displaysLoaded: Displays.Count > 0);
        }

        // ── Autosave timing ──────────────────────────────────────────────
        // A burst of edits becomes ONE write ~700 ms after the last one.
        // FlushAutoSave writes a pending save immediately.

        public void QueueAutoSave()
        {
            // While the gate is suspended, for example during a profile load, changes are ignored
            // entirely, so the button text does not flip to "Saving..." either.
            if (_services is null || _autoSave is null || _autoSave.IsSuspended) return;
            // The text is set back to "Saved", or to "Save" on failure, by SaveSelectionNow.
            SaveButtonText = "Saving...";
            _autoSave.MarkDirty();
        }

        /// <summary>Write any pending autosave right now. Returns false when
        /// saving failed.</summary>
        public bool FlushAutoSave() => _autoSave?.Flush() ?? true;

        /// <summary>The config of the current screen, built on the UI thread
        /// after flushing any pending autosave.</summary>
        private GameModeConfig ConfigOnUiThread()
        {
            // Application.Current can be null, for example outside a running WPF app; the work
            // then runs on the calling thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                FlushAutoSave();
                return BuildConfigWithSaved();
            }
            // Flush and build happen in one synchronous Invoke, so the worker waits and no edit
            // can slip in between the two steps.
            return dispatcher.Invoke(() => { FlushAutoSave(); return BuildConfigWithSaved(); });
        }

        /// <summary>Called before any config read, possibly from a worker
        /// thread: the flush runs on the UI thread.</summary>
        private void FlushAutoSaveFromAnyThread()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess()) { FlushAutoSave(); return; }
            // Invoke blocks until the flush has run, so the config read that follows sees the file
            // as written.
            dispatcher.Invoke(FlushAutoSave);
        }

        /// <summary>Cancel any pending autosave and save right away.</summary>
        private void SaveSelectionImmediately()
        {
            // Cancelling first stops the debounce from writing the same state again a moment
            // later.
            _autoSave?.Cancel();
            SaveSelectionNow();
        }

        private bool SaveSelectionNow()
        {
            // With no services there is nothing to save, and this counts as success.
            if (_services is null) return true;
            try
            {
                if (_selectionProfiles is null)
                {
                    // Profile store unavailable: save in place.
                    _services.ConfigStore.Save(BuildConfig());
                    SaveShortcuts();
                    SaveButtonText = "Saved";
                    return true;
                }

                // The same merge as BuildConfigWithSaved, but the result is written to whichever
                // profile is active now.
                var fresh = BuildConfig();
                var existing = _selectionProfiles.LoadConfig(_selectionProfiles.ActiveId);
                var merged = SelectionMerge.Merge(
                    fresh,
                    existing,
                    Programs.Select(p => p.Path).Where(p => !string.IsNullOrWhiteSpace(p)).ToList(),
                    Services.Select(s => s.Name).ToList(),
                    displaysLoaded: Displays.Count > 0);
                _selectionProfiles.SaveActive(merged);

                SaveShortcuts();
                SaveButtonText = "Saved";
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged, the button goes back to "Save" to show that nothing was
                // stored, and false is returned.
                Log("Warn", "Could not save your Game Mode selection: " + ex.Message);
                SaveButtonText = "Save";
                return false;
            }
        }

        /// <summary>Run an action WITHOUT autosaving.</summary>
        private void WithoutAutoSave(Action action)
        {
            // Suspend returns a disposable scope; with no gate, using a null value is allowed and
            // the action simply runs.
            using (_autoSave?.Suspend())
                action();
        }

        private void RefreshProfileList()
        {
            if (_selectionProfiles is null) return;
            // Every entry is replaced with a new instance, so SelectedProfile must be found again
            // by Id.
            SelectionProfiles.Clear();
            foreach (var p in _selectionProfiles.Profiles)
                SelectionProfiles.Add(new ProfileItemVm { Id = p.Id, Name = p.Name });
            // Silent: refreshing the list is not a user switch.
            _selectedProfile = SelectionProfiles.FirstOrDefault(p => p.Id == _selectionProfiles.ActiveId);
            OnPropertyChanged(nameof(SelectedProfile));
            OnPropertyChanged(nameof(CanEditActiveProfile));
        }

        /// <summary>Make the given profile active and show its selection.</summary>
        private void SwitchToProfile(string id)
        {
            if (_selectionProfiles is null) return;
            try
            {
                // The flush comes before SetActive, so pending edits land in the profile being
                // left and not in the new one.
                FlushAutoSave();
                GameModeConfig target;
                // The suspension covers both SetActive and the UI changes from ApplyProfileToUi,
                // so none of those changes are queued as edits to the new profile.
                using (_autoSave?.Suspend())
                {
                    target = _selectionProfiles.SetActive(id);
                    ApplyProfileToUi(target);
                }
                IsRenamingProfile = false;
                OnPropertyChanged(nameof(CanEditActiveProfile));
                SaveButtonText = "Saved";
                Log("Info", "Profile: " + _selectionProfiles.Active.Name);
            }
            catch (Exception ex)
            {
                Log("Warn", "Could not switch profile: " + ex.Message);
                // After a failure, the list and the selection are resynced with the store's active
                // profile.
                RefreshProfileList();
            }
        }

        /// <summary>Tick exactly what the profile holds. Everything else becomes
        /// an ordinary unticked row.</summary>
        private void ApplyProfileToUi(GameModeConfig cfg)
        {
            // Locked service rows keep their state; all other rows are cleared so that only the
            // profile's own services end up ticked.
            foreach (var s in Services.Where(s => !s.IsLocked)) s.IsTicked = false;
            // resetMissing resets what the profile lacks (Smart Lock, displays), as switching
            // profiles needs, so nothing carries over from the previous one.
            ApplySelection(cfg, resetMissing: true);

            // Targets are compared case-insensitively; for example, a saved "C:\Games\x.exe" ticks
            // a shortcut whose target is "c:\games\X.EXE".
            foreach (var sc in Shortcuts)
                sc.OpenWithGameMode = cfg.ShortcutsToOpen.Any(t => string.Equals(t, sc.Target, StringComparison.OrdinalIgnoreCase));
        }

        private void NewProfile()
        {
            if (_selectionProfiles is null) return;
            // The flush saves the current profile's pending edits before the new profile becomes
            // active.
            FlushAutoSave();
            SelectionProfileInfo created;
            using (_autoSave?.Suspend())
            {
                created = _selectionProfiles.Create("New profile", null);
                RefreshProfileList();
            }
            // RefreshProfileList left the old profile selected, so assigning the new item goes
            // through the setter, which checks CanSwitchProfile and calls SwitchToProfile. First
            // expects the created id to be in the refreshed list.
            SelectedProfile = SelectionProfiles.First(p => p.Id == created.Id);
        }

        private void DuplicateProfile()
        {
            if (_selectionProfiles is null || SelectedProfile is null) return;
            FlushAutoSave();
            SelectionProfileInfo created;
            using (_autoSave?.Suspend())
            {
                // The copy is made from the selected profile's id, and the UI then switches to the
                // copy the same way NewProfile does.
                created = _selectionProfiles.Duplicate(SelectedProfile.Id);
                RefreshProfileList();
            }
            SelectedProfile = SelectionProfiles.First(p => p.Id == created.Id);
        }

        private void BeginRename()
        {
            if (SelectedProfile is null) return;
            ProfileRenameText = SelectedProfile.Name;
            IsRenamingProfile = true;
        }

        private void CommitRename()
        {
            // With no store or no selection, the only effect is leaving rename mode.
            if (_selectionProfiles is null || SelectedProfile is null) { IsRenamingProfile = false; return; }
            // Rename the SELECTED profile.
            var id = SelectedProfile.Id;
            FlushAutoSave();
            using (_autoSave?.Suspend())
            {
                _selectionProfiles.Rename(id, ProfileRenameText);
                IsRenamingProfile = false;
                // The refresh shows the new name and silently reselects the active profile.
                RefreshProfileList();
            }
        }

        private void DeleteProfile()
        {
            if (_selectionProfiles is null || SelectedProfile is null) return;
            var name = SelectedProfile.Name;
            var id = SelectedProfile.Id;
            // Pending edits are saved before the dialog opens, whatever the answer turns out to
            // be.
            FlushAutoSave();
            // Any answer other than Yes leaves everything unchanged.
            if (System.Windows.MessageBox.Show(
                    $"Delete the profile \"{name}\"? Its ticks and settings are removed. You will switch back to Default.",
                    "Delete profile", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
                != System.Windows.MessageBoxResult.Yes)
                return;
            using (_autoSave?.Suspend())
            {
                _selectionProfiles.Delete(id);
                RefreshProfileList();
                // Once the profile is deleted, whichever profile the store now reports as active
                // is loaded into the UI, under suspension so the load is not saved back.
                var cfg = _selectionProfiles.LoadConfig(_selectionProfiles.ActiveId);
                ApplyProfileToUi(cfg);
            }
            // The deleted profile must never receive a queued selection save.
            _autoSave?.Cancel();
            Log("Info", "Profile deleted: " + name);
        }

        /// <summary>Design-time only: fills the selector with the given names.
        /// `selected` is an index into the names.</summary>
        public void SetPreviewProfiles(string[] names, int selected)
        {
            // Index 0 always gets the id "default", so it cannot be edited; for example, names
            // {"Default","Work","Raid"} with selected 2 gives ids default, p1, p2 and selects
            // "Raid". selected must be a valid index into names.
            SelectionProfiles.Clear();
            for (var i = 0; i < names.Length; i++)
                SelectionProfiles.Add(new ProfileItemVm { Id = i == 0 ? "default" : "p" + i, Name = names[i] });
            _selectedProfile = SelectionProfiles[selected];
            OnPropertyChanged(nameof(SelectedProfile));
            OnPropertyChanged(nameof(CanEditActiveProfile));
        }

        private static readonly string[] RestSensitivityList = { "Low", "Normal", "High" };

        private void OnMonitorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three monitor properties feed MonitoringSourcesText; other monitor
            // changes are not forwarded.
            if (e.PropertyName is "TempsText" or "FpsText" or "FansText")
                OnPropertyChanged(nameof(MonitoringSourcesText));
        }

        // ── Actions ─────────────────────────────────────────────────────

        private bool CanStart() => !IsBusy;

        private void ShowWelcome() => Welcome.Show();

        private void StartTutorial() => Tutorial.Start();

        private void PreviewSound() => GameModeSounds.Preview(_soundPairId);

        private async Task StartScanAsync()
        {
            await ExecuteScanAsync();
        }

        private bool CanDisableGamingNoise() => !IsBusy;

        private bool CanTurnGameModeOn() => !IsBusy;

        private async Task TurnGameModeOnAsync()
        {
            await ExecuteGameModeOnAsync();
        }

        /// <summary>
        /// Turning off is offered while Game Mode is on, as the tray and the room's sign offer it.
        /// </summary>
        private bool CanTurnGameModeOff() => !IsBusy && IsGameModeOn;

        private async Task TurnGameModeOffAsync()
        {
            await ExecuteGameModeOffAsync();
        }

        private bool CanToggleGameMode() => !IsBusy;

        // One button: off when on, on when off.
        private async Task ToggleGameModeAsync()
        {
            // The direction is decided by IsGameModeOn at the moment of the press.
            if (IsGameModeOn)
                await ExecuteGameModeOffAsync();
            else
                await ExecuteGameModeOnAsync();
        }

        /// <summary>
        /// The seven idle-action checks all depend only on IsBusy.
        /// </summary>
        private bool CanRunIdleAction1() => !IsBusy;
        private bool CanRunIdleAction2() => !IsBusy;
        private bool CanRunIdleAction3() => !IsBusy;
        private bool CanRunIdleAction4() => !IsBusy;
        private bool CanRunIdleAction5() => !IsBusy;

        private async Task MeasureCleanerAsync()
        {
            await ExecuteMeasureCleanerAsync();
        }

        /// <summary>
        /// Measuring is allowed while gaming, unlike the cleaning commands below, which also check
        /// IsBlockedWhileGaming.
        /// </summary>
        private bool CanMeasureCleaner() => !IsBusy && !IsCleanerBusy;

        private async Task CleanSelectedAsync()
        {
            await ExecuteCleanSelectedAsync();
        }

        private bool CanCleanSelected() => !IsBusy && !IsCleanerBusy && !IsBlockedWhileGaming;

        private async Task CleanAfterDriverUpdateAsync()
        {
            await ExecuteCleanAfterDriverUpdateAsync();
        }

        private bool CanCleanAfterDriverUpdate() => !IsBusy && !IsCleanerBusy && !IsBlockedWhileGaming;

        private bool CanRunIdleAction6() => !IsBusy;
        private bool CanRunIdleAction7() => !IsBusy;

        // Gaming Safety

        private async Task RunPreGameCheckAsync()
        {
            await ExecuteRunPreGameCheckAsync();
        }

        private bool CanRunPreGameCheck() => !IsBusy && !IsPreGameCheckBusy;

        private async Task CheckDriveHealthAsync()
        {
            await ExecuteCheckDriveHealthAsync();
        }

        private bool CanCheckDriveHealth() => !IsBusy && !IsDriveHealthBusy && !IsBlockedWhileGaming;

        private async Task CheckDriverUpdatesManuallyAsync()
        {
            await CheckDriverUpdatesAsync(true);
        }

        private bool CanCheckDriverUpdates() => !IsBusy && !IsDriverCheckBusy && !IsBlockedWhileGaming;

        private async Task CleanDriverShadersAsync()
        {
            await ExecuteCleanDriverShadersAsync();
        }

        private bool CanCleanDriverShaders() => !IsBusy && !IsCleanerBusy && !IsBlockedWhileGaming;

        // Network

        private async Task StartNetworkTestAsync()
        {
            await ExecuteStartNetworkTestAsync();
        }

        private bool CanStartNetworkTest() => !IsBusy && !IsNetworkTesting && !IsBlockedWhileGaming;

        /// <summary>
        /// Stopping needs only a test to be running, not the absence of IsBusy.
        /// </summary>
        private bool CanStopNetworkTest() => IsNetworkTesting;

        private async Task ApplyMsiAsync()
        {
            await ExecuteApplyMsiAsync();
        }

        private bool CanApplyMsi() => !IsBusy && !IsMsiBusy && !IsBlockedWhileGaming;

        private async Task UndoMsiAsync()
        {
            await ExecuteUndoMsiAsync();
        }

        /// <summary>
        /// Undo also needs HasMsiBackup, so it stays disabled until there is something to restore.
        /// </summary>
        private bool CanUndoMsi() => !IsBusy && !IsMsiBusy && !IsBlockedWhileGaming && HasMsiBackup;

        // Startup

        private async Task RefreshStartupAsync()
        {
            await ExecuteRefreshStartupAsync();
        }

        private bool CanRefreshStartup() => !IsBusy && !IsStartupBusy;

        private async void ToggleStartupItem(object? item)
        {
            // An argument that is not a StartupItemVm is ignored.
            if (item is StartupItemVm startup)
                await ExecuteToggleStartupItemAsync(startup);
        }

        /// <summary>
        /// The row's own CanToggle flag decides first; IsBusy is not part of this check.
        /// </summary>
        private bool CanToggleStartupItem(object? item)
            => item is StartupItemVm i && i.CanToggle && !IsBlockedWhileGaming && !IsStartupBusy;

        private async Task RunMaintenanceNowAsync()
        {
            await ExecuteRunMaintenanceNowAsync();
        }

        private bool CanRunMaintenanceNow() => !IsBusy && !IsMaintenanceBusy && !IsBlockedWhileGaming;

        // Tweaks

        private async Task ScanTweaksAndOverlaysAsync()
        {
            await ExecuteScanTweaksAndOverlaysAsync();
        }

        private bool CanScanTweaksAndOverlays() => !IsBusy && !IsTweaksBusy;

        private async void RestoreTweakDefault(object? item)
        {
            if (item is TweakItemVm tweak)
                await ExecuteRestoreTweakDefaultAsync(tweak);
        }

        private bool CanRestoreTweakDefault(object? item)
            => item is TweakItemVm i && i.CanRestoreDefault && !IsBlockedWhileGaming && !IsTweaksBusy;

        private async void PutBackTweak(object? item)
        {
            if (item is TweakItemVm tweak)
                await ExecutePutBackTweakAsync(tweak);
        }

        private bool CanPutBackTweak(object? item)
            => item is TweakItemVm i && i.CanPutBack && !IsBlockedWhileGaming && !IsTweaksBusy;

        private void OpenTweakSource(object? item)
        {
            // The tweak's SourceUrl is opened through the same path used for shortcuts.
            if (item is TweakItemVm tweak)
                OpenShortcut(tweak.SourceUrl);
        }

        private void EnableBetaLabAb()
        {
            // The A/B harness is switched on with CpuFullSpeed as the setting under test.
            SelectedAbSetting = BeldaLin.Core.Lab.AbSetting.CpuFullSpeed;
            IsLabAbEnabled = true;
        }

        private void ResetAppearance()
        {
            // Restores the "cyber-blue" theme preset in dark mode.
            ThemePreset = "cyber-blue";
            IsLightMode = false;
        }

        private void OpenPrivacyPage(object? param)
        {
            if (param is string url) OpenShortcut(url);
        }

        // ── Event handlers ──────────────────────────────────────────────
        private BeldaLin.Core.Abstractions.ILogSink MakeLogSink(RealLogSink realSink)
            => new ActionLogAdapter(ActionLog, realSink);

        private void OnWatcherTimerTick(object? s, EventArgs e)
        {
            // Each watcher tick polls for games first, then refreshes the Lab's blocked state and
            // the timer text, so the notice and the command re-query that follow see the state
            // after the poll.
            _services!.GameWatcher.Poll();
            BetaLabVm?.RefreshBlocked();
            RefreshTimerText();
            // Refresh the "blocked while gaming" disabled state so affected
            // buttons grey out and re-enable.
            OnPropertyChanged(nameof(IsBlockedWhileGaming));
            InvalidateCommands();
        }

        /// <summary>Forward the game's frame times into the A/B harness and the
        /// Lab view.</summary>
        private void OnFrametimesReceived(IReadOnlyList<double> fts)
        {
            // Frame times are stamped with the service clock's UTC time for the A/B harness; both
            // consumers are optional.
            _labAb?.AddFrameTimes(_services!.Clock.UtcNow, fts);
            BetaLabVm?.OnFrameTimes(fts);
        }

        private void OnFrameTimerTick(object? s, EventArgs e)
        {
            try
            {
                // The frame source is chosen again on every tick: live stats from the watcher when
                // EnsureWatcher returns true, otherwise from the session recorder.
                _watcherOwnsFrames = _services!.WatcherLauncher.EnsureWatcher();
                var frameStats = _watcherOwnsFrames
                    ? _services!.WatcherLauncher.ReadLive()
                    : _services!.SessionRecorder.PollLive();

                ApplyLiveFrames(frameStats);
                TickLabAbHarness();
                RefreshWatcherCost();
            }
            catch
            {
                // Any failure during a tick clears the live frame display by passing null, instead
                // of letting the exception escape the timer handler.
                ApplyLiveFrames(null);
            }
        }

        private void OnGameStarted(string exe, int pid)
        {
            Log("Info", $"Game detected: {exe} (PID {pid})");
            // The UI update is queued with InvokeAsync, so the handler returns without waiting;
            // IsGameModeOn is read back from the engine rather than assumed. With no application
            // or dispatcher, only the log line is written.
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                IsGameModeOn = _services!.Engine.IsActive;
                StatusText = IsGameModeOn ? "STATUS: GAME MODE ACTIVE" : "STATUS: NORMAL DESKTOP";
                UpdateGameRunningState(exe, true);
                UpdateMonitorGameFlag();
                OnPropertyChanged(nameof(IsBlockedWhileGaming));
                InvalidateCommands();
            });
        }

        private void OnGameEnded()
        {
            Log("Info", "Game session ended");
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                // Game Mode can still be active after the game ends, so the status text is chosen
                // from the engine's state, not set to normal outright.
                IsGameModeOn = _services!.Engine.IsActive;
                StatusText = IsGameModeOn ? "STATUS: GAME MODE ACTIVE" : "STATUS: NORMAL DESKTOP";
                ClearGameRunningStates();
                UpdateMonitorGameFlag();
                OnPropertyChanged(nameof(IsBlockedWhileGaming));
                InvalidateCommands();
            });
        }

        private async void OnMaintenanceTimerTick(object? s, EventArgs e)
        {
            // The timer handler is async void, so the hourly check runs without the timer waiting
            // for it.
            await CheckHourlyMaintenanceAsync();
        }

        /// <summary>True while a game process is detected or Game Mode is active.</summary>
        private bool IsGameOrGameModeActive()
            => _services!.GameActivity.IsGameOrGameModeActive;

        /// <summary>Pids of the running games the watcher has detected.</summary>
        private IReadOnlyCollection<int> CurrentGamePids()
            => _services!.GameWatcher.CurrentGamePids;
    }
}
