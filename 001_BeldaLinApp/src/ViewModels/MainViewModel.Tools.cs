/*
 * Handles the main window's actions for the game list, Game Mode, shortcuts, the cleaner and the
 * health checks. Turning Game Mode on follows a fixed order: it refuses while a display revert is
 * unfinished or has failed, flushes pending auto-saves, reloads and prunes the saved config, adds
 * the shortcut and close-delay settings, and only then calls the engine. Shortcut edits load the
 * shortcut store, change it and save it straight away, then rebuild the grouped view. Cleaner and
 * check actions each use their own busy flag so that a second click is ignored while one run is in
 * progress. Messages go to the services log sink, or to a local list when no services are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Checks;
using BeldaLin.Core.Cleaner;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Games;
using BeldaLin.Core.Shortcuts;
using BeldaLin.Core.Display;
using BeldaLin.App.Audio;

namespace BeldaLin.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Saves the new exclusion state in the profile store first, then updates the detection index,
    /// and last the row and the summary. For example, 12 rows with 3 excluded give "12 games
    /// detected (3 excluded)".
    /// </summary>
    private void ToggleExcludeGame(GameItemVm item)
    {
        if (_services is null || item is null) return;

        var newExcluded = !item.IsExcluded;
        _services.ProfileStore.SetExcluded(item.ExeName, newExcluded);

        if (newExcluded)
        {
            _services.GameExeIndex.Exclude(item.ExeName);
            Log("Info", $"Excluded {item.ExeName} from game detection");
        }
        else
        {
            _services.GameExeIndex.Unexclude(item.ExeName);
            Log("Info", $"Included {item.ExeName} in game detection");
        }

        item.IsExcluded = newExcluded;

        var excludedCount = GameItems.Count(g => g.IsExcluded);
        GamesCountSummary = $"{GameItems.Count} games detected ({excludedCount} excluded)";
    }

    /// <summary>
    /// Stores the result of BuildConfig as a profile keyed by the game's exe name, so saving again
    /// for the same exe goes to the same key.
    /// </summary>
    private void SaveGameProfile(GameItemVm item)
    {
        if (_services is null || item is null) return;

        var config = BuildConfig();
        var gameProfile = GameProfile.FromConfig(item.ExeName, item.DisplayName, config);

        _services.ProfileStore.SetProfile(gameProfile);

        item.HasCustomProfile = true;
        item.ProfileSummary = "Custom profile saved";

        Log("Info", $"Saved current settings as profile for {item.DisplayName} ({item.ExeName})");
    }

    /// <summary>
    /// Removes the stored profile for this exe, and the row goes back to showing that it follows
    /// the current settings.
    /// </summary>
    private void ClearGameProfile(GameItemVm item)
    {
        if (_services is null || item is null) return;

        _services.ProfileStore.RemoveProfile(item.ExeName);
        item.HasCustomProfile = false;
        item.ProfileSummary = "Current settings";

        Log("Info", $"Cleared profile for {item.DisplayName} ({item.ExeName}); using current settings");
    }

    /// <summary>
    /// The match ignores case, and every row whose exe name matches is updated, not only the first
    /// one.
    /// </summary>
    private void UpdateGameRunningState(string exe, bool running)
    {
        foreach (var item in GameItems)
        {
            if (string.Equals(item.ExeName, exe, StringComparison.OrdinalIgnoreCase))
            {
                item.IsRunning = running;
            }
        }
    }

    private void ClearGameRunningStates()
    {
        foreach (var item in GameItems)
        {
            item.IsRunning = false;
        }
    }

    /// <summary>
    /// Nothing is applied and no sound plays until every refusal check has passed, so a refused
    /// click leaves the engine and the counters unchanged.
    /// </summary>
    private async Task ExecuteGameModeOnAsync()
    {
        if (_services is null || IsBusy) return;
        if (IsGameModeOn) return;

        // Fail fast while the OFF side is still working. Nothing has been applied
        // yet, so a refused click changes nothing.
        var pendingOff = _displayProfileService?.Pending;
        // A change that is still pending from either the display profile service or this view
        // model sends control into the check below.
        if ((pendingOff is not null && !pendingOff.IsDone) || HasPendingChange)
        {
            FinishPending(false);

            // Because of short-circuiting, RevertStaleOnStartup only runs when the pending
            // operation reports no revert failures. A non-zero count from either source stops the
            // turn-on.
            if ((pendingOff?.RevertFailures is { Count: > 0 })
                || (_displayProfileService?.RevertStaleOnStartup().Count ?? 0) > 0)
            {
                Log("Warn", "Game Mode was not turned on: the last display change could not be put back. Nothing was changed.");
                StatusText = "Game Mode was not turned on: the last display change could not be put back. Nothing was changed.";
                return;
            }
        }

        // Flush pending auto-saves before the engine re-reads the config: a failed
        // flush refuses ON rather than applying from a disk state that ignores what
        // the user just ticked.
        if (!FlushAutoSave())
        {
            Log("Warn", "Game Mode was not turned on: your latest tick changes could not be saved (a file may be locked). Nothing was changed. Try again in a moment.");
            StatusText = "Game Mode was not turned on: your latest tick changes could not be saved (a file may be locked). Nothing was changed. Try again in a moment.";
            return;
        }

        // The config is read back from disk after the flush, so it includes the ticks that were
        // just saved.
        var config0 = _services.ConfigStore.Load();
        // File.Exists is the existence test for the pruner. Each note it returns is logged at Info
        // before the selection check.
        var (config, prunedNotes) = SelectionPruner.Prune(config0, File.Exists);
        foreach (var note in prunedNotes)
        {
            Log("Info", note);
        }

        // This check runs on the pruned config, so if every selection pointed to a missing file,
        // the turn-on stops here with a warning.
        if (!ConfigBuilder.HasAnySelection(config))
        {
            Log("Warn", "Nothing is ticked yet: scan and tick what Game Mode should change (it saves by itself)");
            return;
        }

        // Only shortcuts ticked to open with Game Mode are passed on, by target, in the current
        // list order.
        config.ShortcutsToOpen = Shortcuts
            .Where(s => s.OpenWithGameMode)
            .Select(s => s.Target)
            .ToList();

        config.CloseDelayMs = CloseDelayMs;

        // The sound plays before the engine call, so it plays even when TurnOnAsync later throws.
        if (SoundEffectsEnabled)
        {
            GameModeSounds.PlayPowerUp(_soundPairId);
        }

        IsBusy = true;
        try
        {
            var result = await _services.Engine.TurnOnAsync(config, false);
            CagedCount = result.Caged;
            FrozenCount = result.Frozen;
            ClosedCount = result.Closed;
            ServicesStoppedCount = result.ServicesStopped;
            // The on state comes from the engine's IsActive and is not assumed, so a run that ends
            // up inactive shows the normal-desktop status.
            IsGameModeOn = _services.Engine.IsActive;
            StatusText = IsGameModeOn ? "STATUS: GAME MODE ACTIVE" : "STATUS: NORMAL DESKTOP";
        }
        catch (Exception ex)
        {
            // When the call fails, the counters and the status keep their earlier values. Only the
            // log records the failure.
            Log("Error", "Game Mode ON failed: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Unlike the turn-on path, this path has no IsGameModeOn guard, so it can ask the engine to
    /// turn off even when the window shows Game Mode as off.
    /// </summary>
    private async Task ExecuteGameModeOffAsync()
    {
        if (_services is null || IsBusy) return;

        // The power-down sound plays only when the window currently shows Game Mode as on.
        if (SoundEffectsEnabled && IsGameModeOn)
        {
            GameModeSounds.PlayPowerDown(_soundPairId);
        }

        IsBusy = true;
        try
        {
            // The lab A/B harness is stopped and its status text refreshed before the engine turns
            // off.
            StopLabAbHarness();
            UpdateLabAbStatusText();
            await _services.Engine.TurnOffAsync();

            // The counters are reset only after TurnOffAsync returns. When it throws, the catch
            // skips these lines and the old counts stay on screen.
            CagedCount = 0;
            FrozenCount = 0;
            ClosedCount = 0;
            ServicesStoppedCount = 0;
            IsGameModeOn = _services.Engine.IsActive;
            StatusText = IsGameModeOn ? "STATUS: GAME MODE ACTIVE" : "STATUS: NORMAL DESKTOP";
        }
        catch (Exception ex)
        {
            Log("Error", "Game Mode OFF failed: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Log(string level, string message)
    {
        // Route through the services log sink when it is available.
        if (_services is not null)
        {
            _services.LogSink.Log(level, message);
            return;
        }

        // This fallback list keeps at most 500 entries and drops the oldest first. A time stamp in
        // 24-hour form, such as "14:05:09", is recorded for each entry.
        ActionLog.Add(new LogEntry
        {
            Time = DateTime.Now.ToString("HH:mm:ss"),
            Level = level,
            Message = message
        });
        while (ActionLog.Count > 500) ActionLog.RemoveAt(0);
    }

    // Poll-driven state changes (Game Mode / Cleaner busy) must re-evaluate button
    // CanExecute; the requery is marshalled to the UI thread when needed.
    private static void InvalidateCommands()
    {
        // When Application.Current is null, there is no dispatcher, and the requery runs directly
        // on the calling thread.
        if (System.Windows.Application.Current?.Dispatcher is { } d && !d.CheckAccess())
        {
            d.BeginInvoke(new Action(CommandManager.InvalidateRequerySuggested));
            return;
        }
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Turns a core list into ranges. For example, [3,0,1,2,5,5,7,8] becomes the sorted, distinct
    /// list [0,1,2,3,5,7,8] and then "0-3, 5, 7-8". A null or empty list gives an empty string.
    /// </summary>
    private static string FormatCores(IReadOnlyList<int> cores)
    {
        if (cores is null || cores.Count == 0) return string.Empty;

        var sorted = cores.Distinct().OrderBy(x => x).ToList();
        var parts = new List<string>();
        for (var i = 0; i < sorted.Count; i++)
        {
            var start = sorted[i];
            // The index moves forward while each next value is exactly one more than the current
            // one, so the outer loop continues after the end of the run.
            while (i + 1 < sorted.Count && sorted[i + 1] == sorted[i] + 1)
            {
                i++;
            }

            var end = sorted[i];
            parts.Add(start == end ? $"{start}" : $"{start}-{end}");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Blank targets are ignored. When no services are set, the open is logged but nothing is
    /// started. Exceptions from the starter are logged as warnings and are not thrown further.
    /// </summary>
    public void OpenShortcut(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return;
        try
        {
            Log("Info", "Opening: " + target);
            _services?.ProcessStarter.Start(target);
        }
        catch (Exception ex)
        {
            Log("Warn", $"Could not open {target}: {ex.Message}");
        }
    }

    /// <summary>
    /// The row leaves the UI list even when no services are set. The stored change is only made
    /// when the shortcut store is present.
    /// </summary>
    public void RemoveShortcut(ShortcutItemVm vm)
    {
        Shortcuts.Remove(vm);
        if (_services is not null)
        {
            var config = _services.ShortcutStore.Load();
            // Custom shortcuts are deleted from the store by id. Catalogue entries are hidden
            // instead, and the case-insensitive check keeps their id from being listed twice.
            if (vm.IsCustom)
            {
                config.CustomShortcuts.RemoveAll(c => c.Id == vm.Id);
            }
            else if (!config.HiddenCatalogueIds.Contains(vm.Id, StringComparer.OrdinalIgnoreCase))
            {
                config.HiddenCatalogueIds.Add(vm.Id);
            }
            // The open-with-Game-Mode entry for the id is removed in both cases.
            config.OpenWithGameMode.Remove(vm.Id);
            _services.ShortcutStore.Save(config);
        }
        RefreshShortcutGroups();
    }

    /// <summary>
    /// The map is cleared and then rebuilt from the current list, so entries for ids that are no
    /// longer listed are dropped when saving.
    /// </summary>
    public void SaveShortcuts()
    {
        if (_services is null) return;
        var config = _services.ShortcutStore.Load();
        config.OpenWithGameMode.Clear();
        foreach (var s in Shortcuts)
        {
            config.OpenWithGameMode[s.Id] = s.OpenWithGameMode;
        }
        _services.ShortcutStore.Save(config);
    }

    /// <summary>
    /// Replaces the whole list. Each view model gets its own open and remove commands, which
    /// capture that instance, so the commands act on the row they belong to.
    /// </summary>
    public void ApplyShortcuts(IEnumerable<ShortcutItem> items)
    {
        Shortcuts.Clear();
        foreach (var item in items)
        {
            var vm = new ShortcutItemVm
            {
                Id = item.Id,
                Name = item.Name,
                Category = item.Category,
                Target = item.Target,
                IsCustom = item.IsCustom,
                OpenWithGameMode = item.OpenWithGameMode,
            };
            vm.OpenCommand = new RelayCommand(() => OpenShortcut(vm.Target));
            vm.RemoveCommand = new RelayCommand(() => RemoveShortcut(vm));
            // A change to the open-with-Game-Mode tick saves the shortcut store and also queues
            // the general auto-save.
            vm.OnOpenWithGameModeChanged = _ => { SaveShortcuts(); QueueAutoSave(); };
            Shortcuts.Add(vm);
        }
        RefreshShortcutGroups();
    }

    public void RefreshShortcutGroups()
    {
        ShortcutGroups.Clear();
        // Categories in this array appear in this order. Any other category gets rank 999 and then
        // sorts by name, so an unlisted "Games" group comes after "Windows".
        string[] categoryOrder = { "GPU", "Motherboard", "RGB & peripherals", "Monitoring", "Capture", "Audio", "Windows" };

        var grouped = Shortcuts.GroupBy(s => s.Category)
                               .OrderBy(g => Array.IndexOf(categoryOrder, g.Key) == -1 ? 999 : Array.IndexOf(categoryOrder, g.Key))
                               .ThenBy(g => g.Key);

        foreach (var g in grouped)
        {
            var group = new ShortcutGroupVm { Category = g.Key };
            foreach (var item in g)
            {
                group.Items.Add(item);
            }
            ShortcutGroups.Add(group);
        }
    }

    /// <summary>
    /// The shortcut gets a new 32-digit hex id from the "N" format and the "Windows" category. Its
    /// name is the file name without its extension, so "C:\Tools\fanctl.exe" becomes "fanctl".
    /// </summary>
    public void AddFileShortcut()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add Gaming Tool or Shortcut",
            Filter = "Executables and Shortcuts (*.exe;*.lnk)|*.exe;*.lnk|All Files (*.*)|*.*",
            CheckFileExists = true,
            RestoreDirectory = true
        };

        // ShowDialog returns a nullable bool, and comparing it with true treats both cancel and
        // null as no selection.
        if (dialog.ShowDialog() == true)
        {
            var filePath = dialog.FileName;
            var fileName = Path.GetFileNameWithoutExtension(filePath);

            var item = new ShortcutItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = fileName,
                Category = "Windows",
                Target = filePath,
                IsCustom = true,
                OpenWithGameMode = false
            };

            // The store entry is saved before the view model is added. Without services, the
            // shortcut appears only for this session.
            if (_services is not null)
            {
                var config = _services.ShortcutStore.Load();
                config.CustomShortcuts.Add(item);
                _services.ShortcutStore.Save(config);
            }

            var vm = new ShortcutItemVm
            {
                Id = item.Id,
                Name = item.Name,
                Category = item.Category,
                Target = item.Target,
                IsCustom = true,
                OpenWithGameMode = false,
            };
            vm.OpenCommand = new RelayCommand(() => OpenShortcut(vm.Target));
            vm.RemoveCommand = new RelayCommand(() => RemoveShortcut(vm));
            // Here the tick change saves only the shortcut store and does not queue the auto-save.
            vm.OnOpenWithGameModeChanged = _ => SaveShortcuts();

            Shortcuts.Add(vm);
            RefreshShortcutGroups();
            Log("Info", "Added shortcut: " + fileName);
        }
    }

    public void AddUriShortcut()
    {
        if (string.IsNullOrWhiteSpace(NewUriText)) return;

        var uri = NewUriText.Trim();
        // Friendly default name derived from URI host or just the full URI string
        var friendlyName = uri;
        if (Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri))
        {
            // An absolute URI with an empty host, such as "ms-settings:display", keeps the full
            // text as its name. Text that does not parse does the same.
            friendlyName = !string.IsNullOrWhiteSpace(parsedUri.Host) ? parsedUri.Host : uri;
        }

        var item = new ShortcutItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = friendlyName,
            Category = "Windows",
            Target = uri,
            IsCustom = true,
            OpenWithGameMode = false
        };

        if (_services is not null)
        {
            var config = _services.ShortcutStore.Load();
            config.CustomShortcuts.Add(item);
            _services.ShortcutStore.Save(config);
        }

        var vm = new ShortcutItemVm
        {
            Id = item.Id,
            Name = item.Name,
            Category = item.Category,
            Target = item.Target,
            IsCustom = true,
            OpenWithGameMode = false,
        };
        vm.OpenCommand = new RelayCommand(() => OpenShortcut(vm.Target));
        vm.RemoveCommand = new RelayCommand(() => RemoveShortcut(vm));
        vm.OnOpenWithGameModeChanged = _ => SaveShortcuts();

        Shortcuts.Add(vm);
        RefreshShortcutGroups();
        NewUriText = string.Empty; // Clear textbox
        Log("Info", "Added URI shortcut: " + friendlyName);
    }

    /// <summary>
    /// Hidden catalogue ids are cleared and saved before detection runs again, so the merge sees no
    /// hidden entries and every detected catalogue tool returns.
    /// </summary>
    public void RestoreDefaultShortcuts()
    {
        if (_services is null) return;

        var config = _services.ShortcutStore.Load();
        config.HiddenCatalogueIds.Clear(); // Re-reveal all hidden ones
        _services.ShortcutStore.Save(config);

        // Re-run detection on all catalogue items
        var detected = _services.ShortcutDetector.Detect(_services.ToolsCatalogue.Tools);
        var merged = ShortcutStore.Merge(detected, config);

        ApplyShortcuts(merged);
        Log("Info", "Restored default gaming shortcuts.");
    }

    /// <summary>
    /// Uses the same detect-and-merge steps as restoring, but keeps the hidden ids. A failure is
    /// logged as a warning, and when it happens before ApplyShortcuts the list is not replaced.
    /// </summary>
    private void LoadShortcuts()
    {
        if (_services is null) return;
        try
        {
            var config = _services.ShortcutStore.Load();
            var detected = _services.ShortcutDetector.Detect(_services.ToolsCatalogue.Tools);
            var merged = ShortcutStore.Merge(detected, config);

            ApplyShortcuts(merged);
        }
        catch (Exception ex)
        {
            Log("Warn", "Failed to load shortcuts: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds one row for each catalogue job, ticked when its id is in the saved selection that
    /// LoadSelectedJobIds returns for those jobs.
    /// </summary>
    private void LoadCleanerJobs()
    {
        if (_services is null) return;
        try
        {
            var allJobs = _services.CleanerCatalogue.GetAllJobs();
            var selectedIds = _services.CleanerService.LoadSelectedJobIds(allJobs);

            CleanerItems.Clear();
            foreach (var job in allJobs)
            {
                var isSelected = selectedIds.Contains(job.Id);
                CleanerItems.Add(new CleanerItemVm(job, isSelected));
            }
        }
        catch (Exception ex)
        {
            Log("Error", "Failed to load cleaner jobs: " + ex.Message);
        }
    }

    /// <summary>
    /// Measures every listed job, whether ticked or not. Rows without a returned metric keep their
    /// earlier size text and status.
    /// </summary>
    private async Task ExecuteMeasureCleanerAsync()
    {
        if (_services is null || IsCleanerBusy) return;
        IsCleanerBusy = true;
        try
        {
            var allJobs = CleanerItems.Select(i => i.Job).ToList();
            var metrics = await _services.CleanerService.MeasureAsync(allJobs);
            // ToDictionary throws on a repeated job id. The catch below then logs the measurement
            // as failed, and no row is updated.
            var metricDict = metrics.ToDictionary(m => m.JobId);

            foreach (var vm in CleanerItems)
            {
                if (metricDict.TryGetValue(vm.Id, out var metric))
                {
                    // A job with any files or any bytes shows "About" and the formatted size. Zero
                    // files and zero bytes show "0 B".
                    vm.SizeText = (metric.FileCount > 0 || metric.SizeBytes > 0) ? "About " + CleanerService.FormatSize(metric.SizeBytes) : "0 B";
                    vm.Status = metric.Status;
                }
            }
            Log("Info", "Cleaner measurement completed.");
        }
        catch (Exception ex)
        {
            Log("Error", "Cleaner measurement failed: " + ex.Message);
        }
        finally
        {
            IsCleanerBusy = false;
        }
    }

    private async Task ExecuteCleanSelectedAsync()
    {
        // Cleaning is refused while IsBlockedWhileGaming is set, and nothing runs when no row is
        // ticked.
        if (_services is null || IsCleanerBusy || IsBlockedWhileGaming) return;

        var selectedVms = CleanerItems.Where(i => i.IsSelected).ToList();
        if (selectedVms.Count == 0) return;

        var recycleBinVm = selectedVms.FirstOrDefault(i => i.Job.IsRecycleBin);
        if (recycleBinVm is not null)
        {
            var result = System.Windows.MessageBox.Show(
                "Emptying the Recycle Bin permanently deletes its contents. Are you sure?",
                "Confirm Recycle Bin Deletion",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            // Declining removes only the Recycle Bin job from this run, and the other ticked jobs
            // still run. When it was the only one, the method returns before setting the busy
            // flag.
            if (result != System.Windows.MessageBoxResult.Yes)
            {
                selectedVms.Remove(recycleBinVm);
                if (selectedVms.Count == 0) return;
            }
        }

        IsCleanerBusy = true;
        try
        {
            // The saved selection comes from every ticked row, so a declined Recycle Bin stays
            // ticked and is saved that way.
            _services.CleanerService.SaveSelectedJobIds(CleanerItems.Where(i => i.IsSelected).Select(i => i.Id));

            var jobs = selectedVms.Select(i => i.Job).ToList();
            var result = await _services.CleanerService.CleanAsync(jobs);

            var metricDict = result.JobMetrics.ToDictionary(m => m.JobId);
            foreach (var vm in CleanerItems)
            {
                if (metricDict.TryGetValue(vm.Id, out var metric))
                {
                    vm.Status = metric.Status;
                    // Each job with a returned metric is shown as "0 B" after cleaning, whatever
                    // was actually freed.
                    vm.SizeText = "0 B";
                }
            }

            Log("Info", $"Cleaner finished: freed {CleanerService.FormatSize(result.TotalFreedBytes)}, {result.TotalDeletedCount} deleted, {result.TotalSkippedCount} skipped.");
        }
        catch (Exception ex)
        {
            Log("Error", "Cleaner execution failed: " + ex.Message);
        }
        finally
        {
            IsCleanerBusy = false;
        }
    }

    /// <summary>
    /// Every shader-cache job is ticked before the empty check, and the whole ticked set is saved.
    /// Only the shader-cache jobs are cleaned, and any other ticked jobs are left as they are.
    /// </summary>
    private async Task ExecuteCleanAfterDriverUpdateAsync()
    {
        if (_services is null || IsCleanerBusy || IsBlockedWhileGaming) return;

        // Auto-select GPU shader cache jobs
        foreach (var vm in CleanerItems)
        {
            if (vm.Job.Group == CleanerGroup.ShaderCache)
            {
                vm.IsSelected = true;
            }
        }

        var gpuJobVms = CleanerItems.Where(i => i.Job.Group == CleanerGroup.ShaderCache).ToList();
        // When the catalogue has no shader-cache jobs, nothing is ticked and the method returns
        // without running.
        if (gpuJobVms.Count == 0) return;

        IsCleanerBusy = true;
        try
        {
            _services.CleanerService.SaveSelectedJobIds(CleanerItems.Where(i => i.IsSelected).Select(i => i.Id));

            var jobs = gpuJobVms.Select(i => i.Job).ToList();
            var result = await _services.CleanerService.CleanAsync(jobs);

            var metricDict = result.JobMetrics.ToDictionary(m => m.JobId);
            foreach (var vm in CleanerItems)
            {
                if (metricDict.TryGetValue(vm.Id, out var metric))
                {
                    vm.Status = metric.Status;
                    vm.SizeText = "0 B";
                }
            }

            Log("Info", $"Post-driver-update cleanup finished: freed {CleanerService.FormatSize(result.TotalFreedBytes)}, {result.TotalDeletedCount} deleted.");
        }
        catch (Exception ex)
        {
            Log("Error", "Shader cleanup failed: " + ex.Message);
        }
        finally
        {
            IsCleanerBusy = false;
        }
    }

    private async Task ExecuteRunPreGameCheckAsync()
    {
        if (_services is null || IsPreGameCheckBusy) return;
        IsPreGameCheckBusy = true;
        try
        {
            // The checker runs on a thread-pool thread, and the results are copied into properties
            // after the await.
            var result = await Task.Run(() => _services.PreGameChecker.RunCheck());

            HasPreGameCheck = true;
            PreGameOverallPassed = result.OverallPassed;
            PreGameSummaryText = result.SummaryText;

            PreGameRamText = result.RamSummary;
            IsPreGameRamWarning = result.RamStatus == CheckStatus.Warning;

            PreGameVramText = result.VramSummary;
            IsPreGameVramWarning = result.VramStatus == CheckStatus.Warning;

            PreGameCpuTempText = result.CpuTempSummary;
            // The CPU warning starts at 90 degrees, so a reading of 90 sets it and 89 does not.
            // The GPU temperature is shown without a warning flag.
            IsPreGameCpuTempWarning = result.CpuTemperatureCelsius >= 90;
            PreGameGpuTempText = result.GpuTempSummary;

            PreGameDrives.Clear();
            foreach (var drive in result.Drives)
            {
                PreGameDrives.Add(new PreGameDriveVm(drive));
            }
        }
        catch (Exception ex)
        {
            // On failure, HasPreGameCheck and the earlier values stay as they were. Only the
            // summary text shows the error.
            Log("Error", "Pre-game check failed: " + ex.Message);
            PreGameSummaryText = "Error: " + ex.Message;
        }
        finally
        {
            IsPreGameCheckBusy = false;
        }
    }

    /// <summary>
    /// The check uses CancellationToken.None, so it cannot be cancelled. It is also refused while
    /// IsBlockedWhileGaming is set.
    /// </summary>
    private async Task ExecuteCheckDriveHealthAsync()
    {
        if (_services is null || IsDriveHealthBusy || IsBlockedWhileGaming) return;
        IsDriveHealthBusy = true;
        try
        {
            var result = await _services.DriveHealthChecker.CheckHealthAsync(CancellationToken.None);

            // The blocked flag and its reason come straight from the result. The drive rows are
            // then replaced with one row for each reported drive.
            IsDriveHealthBlocked = result.IsBlocked;
            DriveHealthBlockedReason = result.BlockedReason;

            DriveHealthItems.Clear();
            foreach (var d in result.Drives)
            {
                DriveHealthItems.Add(new DriveHealthItemVm(d));
            }
        }
        catch (Exception ex)
        {
            Log("Error", "Drive health check failed: " + ex.Message);
        }
        finally
        {
            IsDriveHealthBusy = false;
        }
    }

    /// <summary>
    /// Returns true only when all five parts are null. A single known part, such as the memory,
    /// makes the result false.
    /// </summary>
    private static bool IsPcPartsEmpty(PcParts p)
    {
        return p.Processor is null &&
               p.GraphicsCard is null &&
               p.Motherboard is null &&
               p.Memory is null &&
               p.Storage is null;
    }
}
