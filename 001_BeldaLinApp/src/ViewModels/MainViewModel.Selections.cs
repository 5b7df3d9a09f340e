/*
 * Turns a scan result into the view model's rows and settings, lays saved selections over them,
 * and turns the rows back into a configuration to save. ApplyScanResultCore clears and refills
 * programs, services, health checks, protected apps, power plans and cage settings from the scan.
 * It then calls ReapplySavedConfig before ApplyFirstRunDefaults, so a saved profile's choices are
 * in place before first-run picks, which only move rows still set to Ignore. ApplySelection maps a
 * stored config onto existing rows by path and service name, and BuildConfig goes the other way
 * through ConfigBuilder. _powerPlanGuids, filled from the scan, lets both translate between plan
 * names and GUIDs, while the games part rebuilds GameItems from the detected executable index and
 * the profile store.
 */
using System.Windows.Input;
using System.IO;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Models;
using BeldaLin.Core.Scan;
using BeldaLin.Core.Games;
using BeldaLin.Core.Protection;
using BeldaLin.Core.Platform;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BeldaLin.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Each collection is cleared before it is filled, so calling this again with a newer scan
    /// replaces the rows instead of appending to them.
    /// </summary>
    private void ApplyScanResultCore(ScanResult result)
    {
        // Kept for BuildConfig, which uses it as the bound when parsing the cage core list and
        // falls back to Environment.ProcessorCount when it is zero.
        _logicalProcessorCount = result.CpuTopology.LogicalProcessors;
        CpuSummary = $"{result.CpuTopology.ProcessorName} ({result.CpuTopology.PhysicalCores} Cores, {result.CpuTopology.LogicalProcessors} Threads)";

        // Sets the backing field and raises the notification by hand, so any logic in the
        // CageCoresText setter does not run for scan-supplied cores.
        _cageCoresText = FormatCores(result.CpuTopology.BackgroundCage.TargetLogicalProcessors);
        OnPropertyChanged(nameof(CageCoresText));
        CageMaskText = result.CpuTopology.BackgroundCage.BitmaskHex;
        CageNote = result.CpuTopology.BackgroundCage.Note;
        CageEnabled = result.CpuTopology.BackgroundCage.Enabled;

        ActivePowerPlan = result.PowerPlans.ActivePlanName;
        PowerPlans.Clear();
        _powerPlanGuids.Clear();
        // Plan names become the keys of _powerPlanGuids, so two plans with the same name keep only
        // the later GUID while both names still appear in PowerPlans.
        foreach (var p in result.PowerPlans.AvailablePlans)
        {
            PowerPlans.Add(p.Name);
            _powerPlanGuids[p.Name] = p.Guid;
        }
        // The selection starts on the active plan; ReapplySavedConfig may later move it to the
        // plan whose GUID was saved.
        SelectedPowerPlan = result.PowerPlans.ActivePlanName;

        // Load apps
        Programs.Clear();
        CageApps.Clear();
        CloseApps.Clear();
        FreezeApps.Clear();

        // Loaded once for the whole loop below; with no services this is null and no saved mode is
        // restored.
        var savedConfig = _services?.ConfigStore.Load();

        // A null program list is treated as empty rather than throwing.
        foreach (var prog in result.Programs ?? Array.Empty<ProgramItem>())
        {
            var vm = new ProcessItemVm
            {
                Name = prog.DisplayName,
                Publisher = prog.Publisher ?? string.Empty,
                Path = prog.FullPath ?? string.Empty,
                ProcessCount = prog.ProcessCount,
                MemoryMB = prog.RamFootprintMB,
                Threads = prog.ThreadCount,
                CpuPercent = prog.CpuPercent,
                IsMicrosoft = prog.IsMicrosoft,
                IsSystem = prog.IsSystem,
                IsProtected = prog.IsProtected,
                CageEligible = prog.CageEligible,
                IsLocked = prog.IsLocked,
                LockedReason = prog.ProtectedReason ?? (prog.IsSystem ? "Windows system process" : string.Empty),
                Warning = prog.Warning,
                SuggestedBucket = prog.SuggestedBucket,
                Reason = prog.Reason,
                ModeChanged = OnProgramModeChanged
            };

            // Restore saved selections
            if (!vm.IsLocked && savedConfig?.Selections != null && !string.IsNullOrWhiteSpace(vm.Path))
            {
                // Locked rows and rows without a path keep their default mode. Buckets are tried
                // in the order Cage, Close, Freeze, so a path saved in more than one bucket takes
                // the first one found.
                var cage = savedConfig.Selections.CageApps?.FirstOrDefault(c => PathMatcher.SamePath(c.Path, vm.Path));
                if (cage != null)
                {
                    vm.Mode = "Cage";
                    // The stored priority is normalized before use, so a saved value is not copied
                    // onto the row unchecked.
                    vm.Priority = ConfigBuilder.NormalizePriority(cage.Priority);
                    vm.EcoQoS = cage.EcoQoS;
                }
                else
                {
                    var close = savedConfig.Selections.CloseApps?.FirstOrDefault(c => PathMatcher.SamePath(c.Path, vm.Path));
                    if (close != null)
                    {
                        vm.Mode = "Close";
                        vm.ReopenAfter = close.ReopenAfter;
                    }
                    else
                    {
                        var freeze = savedConfig.Selections.FreezeApps?.FirstOrDefault(c => PathMatcher.SamePath(c.Path, vm.Path));
                        if (freeze != null)
                        {
                            vm.Mode = "Freeze";
                        }
                    }
                }
            }

            // Attached only after the saved mode is set, so restoring a mode does not pass through
            // the warning prompt handler.
            vm.ConfirmWarning = ConfirmRowWarning;
            Programs.Add(vm);

            // CageApps holds rows already in Cage mode plus every cage-eligible row, so a row can
            // be listed there while its mode is something else.
            if (string.Equals(vm.Mode, "Cage", StringComparison.OrdinalIgnoreCase) || vm.CageEligible)
                CageApps.Add(vm);
        }

        UpdateProgramsCounter();
        RefreshProgramsView();

        // Load services
        Services.Clear();
        foreach (var svc in result.ServiceStopList)
        {
            // Running is a case-insensitive match on the status text. Every service starts
            // unticked; ticks come later from the saved config or the first-run defaults.
            var vm = new ServiceItemVm
            {
                DisplayName = svc.DisplayName,
                Name = svc.ServiceName,
                IsRunning = string.Equals(svc.CurrentStatus, "Running", StringComparison.OrdinalIgnoreCase),
                IsAlreadyOff = svc.AlreadyOff,
                StartType = svc.StartType,
                Reason = svc.Reason,
                IsMicrosoft = svc.IsMicrosoft,
                IsThirdParty = svc.IsThirdParty,
                Tier = svc.Tier,
                WhatBreaks = svc.WhatBreaks,
                IsLocked = svc.IsLocked,
                LockedReason = svc.LockedReason,
                IsTicked = false,
                TickedChanged = OnServiceTickedChanged
            };

            Services.Add(vm);
        }

        UpdateServicesCounter();
        UpdateSelectedPresetText();
        RefreshServicesView();

        // Group readiness checks by category
        HealthChecks.Clear();
        HealthCategories.Clear();

        // This array fixes both the category set and the order they are shown in; a check whose
        // category is not listed is filed under Windows.
        string[] categories = ["Hardware", "Windows", "Storage", "Security & anti-cheat readiness", "Network"];
        var grouped = categories.ToDictionary(c => c, c => new HealthCategoryVm { Name = c });

        // Counts the checks whose status is neither Good nor Info, i.e. the ones needing
        // attention; statuses Good, Info, Warn and Bad give 2.
        int okCount = 0;
        foreach (var check in result.SystemTweaks)
        {
            // A missing FixId falls back to a lookup by check name. Undo is offered only when an
            // id exists and the health fixer reports a stored undo; with no services it is false.
            var fixId = check.FixId ?? GetKnownFixId(check.Name);
            bool hasUndo = !string.IsNullOrEmpty(fixId) && (_services?.HealthFixer.HasUndo(fixId) ?? false);

            var isInfo = string.Equals(check.Status, "Info", StringComparison.OrdinalIgnoreCase);
            var isGood = string.Equals(check.Status, "Good", StringComparison.OrdinalIgnoreCase);
            if (!isGood && !isInfo)
                okCount++;

            var vm = new HealthCheckVm
            {
                Name = check.Name,
                FixId = fixId,
                IsInfoOnly = isInfo,
                IsGood = isGood,
                StatusText = check.CurrentValue,
                Explanation = check.Explanation,
                CanFix = check.CanFix,
                CanUndo = hasUndo,
                Category = check.Category
            };
            // Both commands capture this row, and their can-execute checks include IsBusy, so
            // fixes and undos are blocked while other work runs.
            vm.FixCommand = new RelayCommand(async () => await ExecuteFixAsync(vm), () => vm.CanFix && !IsBusy);
            vm.UndoCommand = new RelayCommand(async () => await ExecuteUndoAsync(vm), () => vm.CanUndo && !IsBusy);

            HealthChecks.Add(vm);

            var categoryName = grouped.ContainsKey(check.Category) ? check.Category : "Windows";
            grouped[categoryName].Checks.Add(vm);
        }

        // Categories without checks are dropped; the rest keep the order of the array above.
        foreach (var cat in categories)
        {
            if (grouped[cat].Checks.Count > 0)
                HealthCategories.Add(grouped[cat]);
        }

        // With okCount 1 this reads "1 thing worth a look", with 3 "3 things worth a look", and
        // with 0 the all-clear text.
        HealthSummaryText = okCount == 0 ? "Everything looks good" : $"{okCount} {(okCount == 1 ? "thing" : "things")} worth a look";

        ProtectedApps.Clear();
        foreach (var p in result.ProtectedList)
            ProtectedApps.Add(new ProtectedAppVm(p.Name, p.Path ?? string.Empty, p.Reason));

        // Saved selections go first so the first-run defaults, which skip rows no longer on
        // Ignore, cannot overrule them.
        ReapplySavedConfig();
        ApplyFirstRunDefaults(result);
    }

    /// <summary>
    /// On first run, pre-ticks the services and apps the defaults consider safe
    /// to close, then records that this happened so it does not fire again.
    /// On every run, marks the rows those defaults picked.
    /// </summary>
    private void ApplyFirstRunDefaults(ScanResult result)
    {
        var store = _services?.AppDataStore;
        if (store == null) return;

        try
        {
            // Treated as a first run when there are no selection profiles or the active profile id
            // is "default"; ShouldApply makes the final decision using the store and config.
            var firstRun = _selectionProfiles == null || _selectionProfiles.ActiveId == "default";
            var config = _services!.ConfigStore.Load();
            if (FirstRunDefaults.ShouldApply(store, config, firstRun))
            {
                var picks = FirstRunDefaults.Compute(result);
                foreach (var pick in picks.Apps)
                {
                    // Picks are matched to rows by path, skipping locked rows; a pick with no
                    // matching row is ignored.
                    var row = Programs.FirstOrDefault(p =>
                        !p.IsLocked && PathMatcher.SamePath(p.Path, pick.Path));
                    if (row == null) continue;
                    // Only move apps that are still ignored, so a choice the
                    // user or a saved profile already made is never overruled.
                    if (!string.Equals(row.Mode, "Ignore", StringComparison.OrdinalIgnoreCase)) continue;

                    // Mute the warning prompt while the mode is set here.
                    var handler = row.ConfirmWarning;
                    // The handler is put back right after, so later user changes to this row still
                    // raise the prompt.
                    row.ConfirmWarning = null;
                    row.Mode = pick.Bucket;
                    row.ConfirmWarning = handler;
                }

                foreach (var name in picks.Services)
                {
                    var row = Services.FirstOrDefault(s =>
                        string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                    // Locked services and ones already off are never ticked, matching how saved
                    // selections are applied.
                    if (row != null && !row.IsLocked && !row.IsAlreadyOff)
                        row.IsTicked = true;
                }

                // Reached only after both loops finish; an exception above skips it, leaving any
                // ticks already made in place.
                FirstRunDefaults.Complete(store, picks);
                Log("Info", $"First run: ticked {picks.Services.Count} safe " +
                    $"service(s) and {picks.Apps.Count} app(s). Untick anything you do not want.");
            }

            // Every run, not just the first: mark what the defaults would tick,
            // so "what did AldaBex pick?" stays answerable.
            var marked = FirstRunDefaults.LoadApplied(store);
            // Every row gets true or false, so a mark left from a previous scan is cleared when
            // the row is no longer in the applied picks.
            foreach (var row in Programs)
                row.SuggestedSafeMark = marked.Apps.Any(a => PathMatcher.SamePath(a.Path, row.Path));
            foreach (var row in Services)
                row.SuggestedSafeMark = marked.Services.Any(n =>
                    string.Equals(n, row.Name, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            // Any failure here is logged and swallowed, so the rest of the scan result stays
            // loaded.
            Log("Warn", "First-run defaults skipped: " + ex.Message);
        }
    }

    private void ReapplySavedConfig()
    {
        // resetMissing is false here, so cage and display settings the saved config lacks keep
        // their current values.
        WithoutAutoSave(() => ApplySelection(_services?.ConfigStore.Load(), resetMissing: false));
    }

    /// <summary>
    /// Applies a profile's selections onto the current rows. Apps the profile
    /// leaves out are set to Ignore. With resetMissing, Smart Lock and display
    /// settings the profile lacks are reset too, which is what switching
    /// presets needs.
    /// </summary>
    public void ApplySelection(GameModeConfig? savedConfig, bool resetMissing)
    {
        // Without a selections block nothing changes, not even the extra settings further down.
        if (savedConfig?.Selections == null) return;

        // Unlike the restore in ApplyScanResultCore, every row gets a mode here, and rows the
        // profile does not mention become Ignore.
        foreach (var vm in Programs)
        {
            // Locked rows are still shown, but the lock is authoritative.
            if (vm.IsLocked || string.IsNullOrWhiteSpace(vm.Path))
            {
                vm.Mode = "Ignore";
                continue;
            }
            var cage = savedConfig.Selections.CageApps?.FirstOrDefault(c =>
                PathMatcher.SamePath(c.Path, vm.Path));
            if (cage != null)
            {
                vm.Mode = "Cage";
                vm.Priority = ConfigBuilder.NormalizePriority(cage.Priority);
                vm.EcoQoS = cage.EcoQoS;
                continue;
            }

            var close = savedConfig.Selections.CloseApps?.FirstOrDefault(c =>
                PathMatcher.SamePath(c.Path, vm.Path));
            if (close != null)
            {
                vm.Mode = "Close";
                vm.ReopenAfter = close.ReopenAfter;
                continue;
            }

            var freeze = savedConfig.Selections.FreezeApps?.FirstOrDefault(c =>
                PathMatcher.SamePath(c.Path, vm.Path));
            if (freeze != null)
            {
                vm.Mode = "Freeze";
                continue;
            }

            // Not in this profile.
            vm.Mode = "Ignore";
        }
        // Rebuilt because the modes set above can add or remove rows that are in Cage mode.
        CageApps.Clear();
        foreach (var row in Programs)
        {
            if (string.Equals(row.Mode, "Cage", StringComparison.OrdinalIgnoreCase) || row.CageEligible)
                CageApps.Add(row);
        }
        UpdateProgramsCounter();
        RefreshProgramsView();

        // Services are only ticked, never unticked, so a row already ticked stays ticked when the
        // profile does not list it.
        if (savedConfig.Selections.Services != null)
        {
            foreach (var sel in savedConfig.Selections.Services)
            {
                var vm = Services.FirstOrDefault(s => string.Equals(s.Name, sel.Name, StringComparison.OrdinalIgnoreCase));
                if (vm != null && !vm.IsAlreadyOff && !vm.IsLocked) vm.IsTicked = true;
            }
        }

        UpdateServicesCounter();
        UpdateSelectedPresetText();
        RefreshServicesView();

        // Extra Settings selections
        SwitchPowerPlan = savedConfig.SwitchPowerPlan;
        // These flags are copied unconditionally, unlike the cage, delay and display settings
        // below.
        TimerResolution = savedConfig.TimerResolution;
        DisableWindowsGameMode = savedConfig.DisableWindowsGameMode;
        TweakUsbSuspend = savedConfig.TweakUsbSuspend;
        TweakPcieLinkState = savedConfig.TweakPcieLinkState;
        KeepCoresAwake = savedConfig.KeepCoresAwake;
        CpuFullSpeed = savedConfig.CpuFullSpeed;

        // Power plan GUID
        if (!string.IsNullOrEmpty(savedConfig.PowerPlanGuid))
        {
            // A reverse lookup from GUID to plan name; when nothing matches, the default pair has
            // a null key, so the selection is left unchanged.
            var match = _powerPlanGuids.FirstOrDefault(kvp => string.Equals(kvp.Value, savedConfig.PowerPlanGuid, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(match.Key))
                SelectedPowerPlan = match.Key;
        }

        // A preset without Smart Lock cores clears them when presets are switched.
        if (!string.IsNullOrEmpty(savedConfig.CageCoresText))
        {
            // A zero mask leaves the current mask text alone; otherwise it is written as eight hex
            // digits, e.g. 255 becomes 0x000000FF.
            CageCoresText = savedConfig.CageCoresText;
            CageEnabled = savedConfig.CageEnabled;
            if (savedConfig.CageMask != 0)
                CageMaskText = $"0x{savedConfig.CageMask:X8}";
        }
        else if (resetMissing)
        {
            CageEnabled = savedConfig.CageEnabled;
            CageCoresText = string.Empty;
            CageMaskText = string.Empty;
        }

        // A negative delay in the config means keep the current value.
        if (savedConfig.CloseDelayMs >= 0)
            CloseDelayMs = savedConfig.CloseDelayMs;

        // Display profile. When presets are switched, one without a display
        // profile resets the displays to the live setup and turns switching off.
        if (savedConfig.DisplayProfile == null && resetMissing)
        {
            SwitchDisplayWithGameMode = false;
            foreach (var d in Displays) d.UseCurrentSetup();
        }
        if (savedConfig.DisplayProfile != null)
            ApplyDisplayProfile(savedConfig.DisplayProfile);
    }

    private void LoadDisplays(GameModeConfig? config)
    {
        // If listing throws, the failure is logged and the displays added before the exception
        // remain.
        Displays.Clear();
        if (_services?.DisplayControl != null)
        {
            try
            {
                foreach (var di in _services.DisplayControl.ListDisplays())
                    Displays.Add(new DisplayItemVm(di));
            }
            catch (Exception ex)
            {
                Log("Warn", "Failed to list displays: " + ex.Message);
            }
        }

        if (config?.DisplayProfile != null)
        {
            ApplyDisplayProfile(config.DisplayProfile);
        }
    }

    private void ApplyDisplayProfile(DisplayProfile profile)
    {
        SwitchDisplayWithGameMode = profile.Enabled;
        if (profile.Displays != null)
        {
            foreach (var target in profile.Displays)
            {
                // Targets are matched by device name, ignoring case; a saved display that is not
                // connected now is skipped.
                var vm = Displays.FirstOrDefault(d => string.Equals(d.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
                if (vm != null)
                {
                    // Built in the same text form as the available lists, e.g. "2560 x 1440" and
                    // "144 Hz"; a mode the display no longer offers leaves its current selection
                    // unchanged.
                    string resStr = $"{target.Mode.Width} x {target.Mode.Height}";
                    if (vm.AvailableResolutions.Contains(resStr))
                    {
                        vm.SelectedResolution = resStr;
                    }

                    string refStr = $"{target.Mode.RefreshHz} Hz";
                    if (vm.AvailableRefreshRates.Contains(refStr))
                    {
                        vm.SelectedRefreshRate = refStr;
                    }

                    // HDR is set only when the profile stored a value and the display supports it.
                    if (target.Hdr.HasValue && vm.HdrSupported)
                    {
                        vm.HdrEnabled = target.Hdr.Value;
                    }
                }
            }
        }
    }

    private void ExecuteUseCurrentDisplaySetup()
    {
        foreach (var d in Displays)
        {
            d.UseCurrentSetup();
        }
    }

    public GameModeConfig BuildConfig()
    {
        var cpuCount = _logicalProcessorCount > 0 ? _logicalProcessorCount : Environment.ProcessorCount;
        ulong cageMask = 0;
        // If the core text does not parse, the mask stays 0 while the raw text is still passed on
        // as OptionalCageCores.
        if (CageCalculator.TryParseCores(CageCoresText, cpuCount, out var mask))
            cageMask = mask;
        
        string? planGuid = null;
        // Translates the selected plan name back to its GUID; an unknown name leaves the GUID
        // null.
        if (!string.IsNullOrEmpty(SelectedPowerPlan) && _powerPlanGuids.TryGetValue(SelectedPowerPlan, out var guid))
            planGuid = guid;

        var settings = new ConfigSettingsInput(
            CageEnabled: CageEnabled,
            CageMask: cageMask,
            OptionalCageCores: CageCoresText,
            SwitchPowerPlan: SwitchPowerPlan,
            PowerPlanGuid: planGuid,
            TweakUsbSuspend: TweakUsbSuspend,
            TweakPcieLinkState: TweakPcieLinkState,
            CloseDelayMs: CloseDelayMs,
            Shortcuts: Shortcuts.Where(s => s.OpenWithGameMode).Select(s => s.Target).ToList(),
            TimerResolution: TimerResolution,
            DisableWindowsGameMode: DisableWindowsGameMode,
            KeepCoresAwake: KeepCoresAwake,
            CpuFullSpeed: CpuFullSpeed);

        // Every row is passed, including ignored and locked ones, with IsSelected false for
        // Ignore; the builder decides what to keep.
        var otherApps = Programs.Select(a => new OtherAppRowInput(
            IsSelected: !string.Equals(a.Mode, "Ignore", StringComparison.OrdinalIgnoreCase),
            Name: a.Name,
            Path: a.Path,
            Bucket: a.Mode,
            ReopenAfter: a.ReopenAfter,
            Priority: a.Priority,
            EcoQoS: a.EcoQoS,
            IsLocked: a.IsLocked));

        // Services are passed with their IsSelected value and already-off flag, not their tick
        // state directly.
        var services = Services.Select(s => new ServiceRowInput(
            IsSelected: s.IsSelected,
            Name: s.Name,
            IsAlreadyOff: s.IsAlreadyOff));

        // Only the other-apps, services, settings and Policy inputs are supplied; the first three
        // inputs are null.
        var config = ConfigBuilder.Build(null, null, null, otherApps, services, settings, Policy);

        // With no displays listed, this method sets no display profile on the config.
        if (Displays.Count > 0)
        {
            var displayTargets = new List<DisplayTarget>();
            foreach (var d in Displays)
            {
                // HDR is stored only for displays that support it and is null otherwise, which
                // ApplyDisplayProfile reads as leave HDR alone.
                displayTargets.Add(new DisplayTarget
                {
                    DeviceName = d.DeviceName,
                    FriendlyName = d.FriendlyName,
                    MonitorId = d.MonitorId,
                    Mode = d.GetTargetMode(),
                    Hdr = d.HdrSupported ? d.HdrEnabled : null
                });
            }

            config.DisplayProfile = new DisplayProfile
            {
                Enabled = SwitchDisplayWithGameMode,
                Displays = displayTargets
            };
        }

        return config;
    }

    private void ExecuteSave()
    {
        // Saving is refused while busy or without services; the log line follows the immediate
        // save.
        if (_services == null || IsBusy) return;
        SaveSelectionImmediately();
        Log("Info", "Configuration saved.");
    }

    private void SaveAutoSettings()
    {
        if (_services == null) return;
        // Loads the stored profile config, changes only the two auto mode flags, and writes it
        // back, so its other fields are kept.
        var config = _services.ProfileStore.Load();
        config.AutoGameModeEnabled = _services.AutoGameMode.IsEnabled;
        config.AutoGameModeExplanationShown = _explanationShown;
        _services.ProfileStore.Save(config);
    }

    public void LoadGames()
    {
        if (_services == null) return;

        GameItems.Clear();
        // Sorted by name so the list order stays stable between rebuilds.
        var detectedGames = _services.GameExeIndex.AllDetectedExeNames.OrderBy(n => n).ToList();

        int excludedCount = 0;
        foreach (var exeName in detectedGames)
        {
            bool excluded = _services.ProfileStore.IsExcluded(exeName);
            if (excluded) excludedCount++;

            var profile = _services.ProfileStore.GetProfile(exeName);
            bool hasCustom = profile != null;
            string summary = hasCustom ? "Custom profile saved" : "Current settings";

            // The display name comes from a saved profile, else the exe name without ".exe", e.g.
            // "game.exe" becomes "game". Running requires the watcher to report a game, a
            // non-empty process list and the same exe name.
            var item = new GameItemVm
            {
                ExeName = exeName,
                DisplayName = string.IsNullOrWhiteSpace(profile?.DisplayName)
                    ? (exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exeName.Substring(0, exeName.Length - 4) : exeName)
                    : profile!.DisplayName,
                IsExcluded = excluded,
                HasCustomProfile = hasCustom,
                ProfileSummary = summary,
                IsRunning = _services.GameWatcher.IsGameRunning && _services.GameWatcher.CurrentGamePids.Count > 0 && string.Equals(_services.GameWatcher.CurrentGameExe, exeName, StringComparison.OrdinalIgnoreCase)
            };
            // Each command captures its own item, so the handlers act on the row whose button was
            // pressed.
            item.ExcludeCommand = new RelayCommand(() => ToggleExcludeGame(item));
            item.SaveProfileCommand = new RelayCommand(() => SaveGameProfile(item));
            item.ClearProfileCommand = new RelayCommand(() => ClearGameProfile(item));

            GameItems.Add(item);
        }

        // With 40 detected games and 3 excluded this reads "40 games detected (3 excluded)".
        GamesCountSummary = $"{detectedGames.Count} games detected ({excludedCount} excluded)";
    }

    private void ExecuteAddGameExe()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add Game Executable",
            Filter = "Executables (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true,
            RestoreDirectory = true
        };

        // ShowDialog returns a nullable bool; only an explicit true, from a confirmed file pick,
        // continues.
        if (dialog.ShowDialog() == true)
        {
            var path = dialog.FileName;
            // Without services the dialog still opens, the add is skipped and LoadGames returns at
            // once.
            _services?.GameExeIndex.AddUserGame(path);
            LoadGames();
            Log("Info", $"Added game executable: {Path.GetFileName(path)}");
        }
    }

    private void ExecuteRescanGames()
    {
        if (_services == null) return;
        // The index is rebuilt before reloading, so both the list and the logged count reflect the
        // new scan.
        _services.GameExeIndex.Rebuild();
        LoadGames();
        Log("Info", $"Rescanned game libraries: {_services.GameExeIndex.AllDetectedExeNames.Count} games found");
    }
}
