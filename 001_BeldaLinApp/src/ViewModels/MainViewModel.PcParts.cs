/*
 * Adds loaders for PC parts and system facts, lab game hooks that forward to the beta lab view
 * model, settings helpers and two dispatcher-backed helper types to the main view model. PC parts
 * are fetched only until a non-empty list is held. A pending flag records a deferred fetch while
 * game mode or the engine is active, and a loading flag prevents overlapping queries. Results
 * reach bound properties through the UI dispatcher.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using BeldaLin.Core.Display;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Lab;
using BeldaLin.Core.Models;
using BeldaLin.Core.Scan;
using BeldaLin.Core.Shortcuts;
using BeldaLin.Core.Startup;
using BeldaLin.Core.Theming;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Checks;
using BeldaLin.Core.Cleaner;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Platform;
using BeldaLin.App.Tray;
using BeldaLin.App.Views;

namespace BeldaLin.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The checks run in order: no services, data already loaded, gaming active, and then a query
    /// already running. So a call made while gaming only marks the load as pending.
    /// </summary>
    private async Task LoadPcPartsAsync()
    {
        if (_services == null) return;
        if (PcParts != null && !IsPcPartsEmpty(PcParts)) return;
        if (IsGameModeOn || _services.Engine.IsActive)
        {
            _pcPartsPending = true;
            return;
        }
        if (_pcPartsLoading) return;
        _pcPartsLoading = true;
        try
        {
            var p = await _services.PcPartsProvider.GetPartsAsync(default);
            // Gaming may have started during the await. An empty result is then kept as pending
            // rather than stored. A non-empty result is still stored.
            if (IsPcPartsEmpty(p) && (IsGameModeOn || _services.Engine.IsActive))
            {
                _pcPartsPending = true;
                return;
            }
            _pcPartsPending = false;
            // The assignment is queued, not awaited, so PcParts changes after this method has
            // returned. With no current Application the result is dropped, yet pending has already
            // been cleared.
            Application.Current?.Dispatcher?.InvokeAsync(() => PcParts = p);
        }
        catch (Exception ex) { Log("Warn", $"PC parts query failed: {ex.Message}"); }
        finally
        {
            // This runs on success, on failure and on the early return, so a later call can always
            // query again.
            _pcPartsLoading = false;
        }
    }

    /// <summary>
    /// Shows the cached system facts at once, then collects them afresh. The collector keeps the
    /// snapshot that knows more in its cache, so re-reading it after the collection shows the last
    /// fuller facts when parts timed out ("as of the last time"), and the new ones otherwise.
    /// </summary>
    private async Task LoadSystemFactsAsync()
    {
        var collector = _services!.SystemFactsCollector;
        SystemFacts = collector.LoadCached();
        var facts = await collector.CollectAsync();
        // Falls back to the fresh facts only when the cache still holds nothing after the
        // collection.
        OnUi(() => SystemFacts = collector.LoadCached() ?? facts);
    }

    private void OnLabGameStarted(string gameName, int processId)
    {
        BetaLabVm.OnGameStarted();
    }

    private void OnLabGameStopped()
    {
        BetaLabVm.OnGameStopped();
    }

    private void SaveShortcutsViewMode(string mode)
    {
        _services?.CompanionSettingsStore.Update(c => c.ShortcutsViewMode = mode);
    }

    private int CountDetectedGames()
    {
        return _services!.LibraryService.GetDetectedGames().Count;
    }

    /// <summary>
    /// A plain bag of UI preferences. The initializers set the defaults, for example sound effects
    /// on, the "Normal" rest sensitivity and the dark theme. RoomViewBeta is nullable, so an unset
    /// value stays distinct from false.
    /// </summary>
    private sealed class UiSettings
    {
        public bool SoundEffects { get; set; } = true;
        public string? SoundPair { get; set; }
        public string FpsSource { get; set; } = "Auto";
        public bool SessionReport { get; set; }
        public bool RestWhileGaming { get; set; } = true;
        public bool MonitorDuringGames { get; set; }
        public string RestSensitivity { get; set; } = "Normal";
        public bool UseOnlineCheckedList { get; set; }
        public bool KeepWatching { get; set; }
        public bool HideMicrosoft { get; set; } = true;
        public bool HideSystem { get; set; } = true;
        public bool HideProtected { get; set; } = true;
        public bool HideLocked { get; set; } = true;
        public string ServicesSearchText { get; set; } = string.Empty;
        public bool ServicesHideMicrosoft { get; set; }
        public bool ShowOnlyPresetServices { get; set; }
        public bool AdvancedMode { get; set; }
        public bool WelcomeShown { get; set; }
        public bool TutorialSeen { get; set; }
        public bool StartCueSeen { get; set; }
        public bool? RoomViewBeta { get; set; }
        public string ThemePreset { get; set; } = "cyber-blue";
        public string ThemeMode { get; set; } = "Dark";
        public int WinLeft { get; set; }
        public int WinTop { get; set; }
        public int WinWidth { get; set; }
        public int WinHeight { get; set; }
        public bool WinMaximized { get; set; }
        public double RgbHueShift { get; set; }
    }

    public sealed record LabAbSettingChoice(AbSetting Setting, string Label)
    {
        /// <summary>
        /// Returns the label so list controls show it instead of the record's generated text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Dispatcher-backed debounce timer for the Game Mode detection pipeline.</summary>
    private sealed class DispatcherDebounce : IDebounceTimer
    {
        private readonly DispatcherTimer _timer;
        public event Action? Elapsed;
        public DispatcherDebounce(TimeSpan interval)
        {
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += (_, _) => Elapsed?.Invoke();
        }
        /// <summary>
        /// Stopping before starting pushes the next Tick a full interval past the latest call. The
        /// Tick handler does not stop the timer, so Elapsed repeats every interval until Stop is
        /// called.
        /// </summary>
        public void Restart() { _timer.Stop(); _timer.Start(); }
        public void Stop() { _timer.Stop(); }
    }

}
