using System.Runtime.Versioning;
using System.Text.Json;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Games;
using BeldaLin.Core.Performance;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Protection;
using BeldaLin.Core.SystemMonitor;

namespace BeldaLin.Core.Watch;

/// <summary>
/// The watcher mode that the App's start hands <see cref="WatcherLoop.Argument"/> to: no window;
/// its own game detection and session recorder, built as AppServices builds them, under the
/// <see cref="WatcherLoop"/>. Returns the process exit code.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WatcherMode
{
    public static bool IsRequested(string[] args) =>
        args.Contains(WatcherLoop.Argument, StringComparer.OrdinalIgnoreCase);

    public static int Run()
    {
        // Made outside the try so the catch can still log.
        var log = new RealLogSink(null);
        try
        {
            var store = new RealAppDataStore(null);
            var clock = new RealClock();
            var fs = new RealFileSystem();
            var registry = new RealRegistry();
            var snapshot = new RealProcessSnapshot();
            var index = new GameExeIndex(fs, new GameLibraryLocator(fs, registry, new RealSpecialFolders()), store);
            index.SetExcludedExeNames(new ProfileStore(store).GetExcludedExeNames());
            index.LoadOrRebuild();
            var games = new GameWatcher(snapshot, index, clock);
            var configs = new ConfigStore(store);

            var presentMon = new PresentMonFrameTimeSource(
                new RealProcessLauncher(), store, new PresentMonLocator(), null, "BeldaLin");
            var monitoring = MonitoringHub.ForStore(store, snapshot, () => games.CurrentGamePids);
            // Frame capture is gated on a running game or any known game process.
            var frames = new FallbackFrameTimeSource(presentMon, new RealEtwFrameTimeSource())
            {
                Gate = monitoring.GateInputs(() => games.IsGameRunning || games.CurrentGamePids.Count > 0, () => true).Evaluate
            };
            // Disposed when Run returns or throws, so the recorder closes on every way out.
            using var recorder = new SessionRecorder(store, frames, new ThermalSampler(new RealPerfCounters(), clock),
                games, clock, () => configs.Load(), () => WatcherLoop.ReadGameModeOn(store),
                isWindowsGameModeOnProvider: () => registry.GetDword("HKCU", @"Software\Microsoft\GameBar", "AutoGameModeEnabled") != 0,
                log: log)
            {
                // Read once at start; changing the window's setting later doesn't reach a running
                // watcher.
                IsSessionReportEnabled = ReadSessionReportSetting(store),
                IsLiveTrackingEnabled = true,
            };

            log.Log("Info", "[Watcher] Watching in the background.");
            // Run blocks until the loop ends; the next log line takes that as the game having
            // ended.
            new WatcherLoop(store, clock, () => { games.Poll(); return games.IsGameRunning; }, recorder.PollLive).Run();
            log.Log("Info", "[Watcher] Game over; the watcher ends.");
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure ends the process with 1, and only the message is logged.
            log.Log("Error", $"[Watcher] {ex.Message}");
            return 1;
        }
    }

    /// <summary>The window's "SessionReport" setting in ui-settings.json; off when unreadable.</summary>
    private static bool ReadSessionReportSetting(RealAppDataStore store)
    {
        try
        {
            // A missing file parses as "{}" and gives false; only a JSON true counts, so "true" as
            // a string or 1 is off.
            using var doc = JsonDocument.Parse(store.ReadText(FpsSourceSetting.UiSettingsFile) ?? "{}");
            return doc.RootElement.TryGetProperty("SessionReport", out var v) && v.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }
}
