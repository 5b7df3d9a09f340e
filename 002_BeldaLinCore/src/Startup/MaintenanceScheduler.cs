/*
 * Runs weekly cleanup and health checks, keeping the last run time and a summary in a JSON
 * settings file in the app-data store. Settings are read again on every LoadSettings and IsDue
 * call and saved after a completed run. That stored last-run time is what decides when the next
 * run is due.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Cleaner;
using BeldaLin.Core.Games;
using BeldaLin.Core.Scan;

namespace BeldaLin.Core.Startup
{
    public class MaintenanceScheduler
    {
        public const string SettingsFileName = "maintenance.json";

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private readonly CleanerService _cleanerService;
        private readonly CleanerCatalogue _cleanerCatalogue;
        private readonly HealthChecker _healthChecker;
        private readonly IGameActivity _gameActivity;
        private readonly IAppDataStore _appDataStore;
        private readonly IClock _clock;
        private readonly ILogSink? _log;

        public MaintenanceScheduler(
            CleanerService cleanerService,
            CleanerCatalogue cleanerCatalogue,
            HealthChecker healthChecker,
            IGameActivity gameActivity,
            IAppDataStore appDataStore,
            IClock clock,
            ILogSink? log = null)
        {
            _cleanerService = cleanerService ?? throw new ArgumentNullException(nameof(cleanerService));
            _cleanerCatalogue = cleanerCatalogue ?? throw new ArgumentNullException(nameof(cleanerCatalogue));
            _healthChecker = healthChecker ?? throw new ArgumentNullException(nameof(healthChecker));
            _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));
            _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _log = log;
        }

        /// <summary>
        /// Falls back to a new default settings object when the file is missing, blank,
        /// deserializes to null, or fails to read or parse, so callers never get an exception or
        /// null from here.
        /// </summary>
        public MaintenanceSettings LoadSettings()
        {
            if (!_appDataStore.Exists(SettingsFileName)) return new MaintenanceSettings();
            try
            {
                string json = _appDataStore.ReadText(SettingsFileName);
                if (string.IsNullOrWhiteSpace(json)) return new MaintenanceSettings();
                return JsonSerializer.Deserialize<MaintenanceSettings>(json, JsonOptions) ?? new MaintenanceSettings();
            }
            catch
            {
                return new MaintenanceSettings();
            }
        }

        public void SaveSettings(MaintenanceSettings settings)
        {
            string json = JsonSerializer.Serialize(settings, JsonOptions);
            _appDataStore.WriteTextAtomic(SettingsFileName, json);
        }

        /// <summary>
        /// Disabled settings are never due, and enabled settings that have never run are due at
        /// once. Otherwise a run is due once at least seven days have passed: a last run 7 days 0
        /// hours ago is due, one 6 days 23 hours ago is not.
        /// </summary>
        public bool IsDue()
        {
            var settings = LoadSettings();
            if (!settings.IsEnabled) return false;
            if (!settings.LastRunUtc.HasValue) return true; // Never run -> Due

            var interval = TimeSpan.FromDays(7); // MVP weekly
            return (_clock.UtcNow - settings.LastRunUtc.Value) >= interval;
        }

        /// <summary>
        /// Returns a result instead of throwing in both non-run cases: blocked by game activity
        /// (WasBlocked true) or not due (both flags false). Neither case updates LastRunUtc, so a
        /// blocked run stays due and is tried again on the next call. force skips only the due
        /// check, not the game gate.
        /// </summary>
        public async Task<MaintenanceRunResult?> RunMaintenanceAsync(bool force = false, CancellationToken ct = default)
        {
            // 1. Game Mode Gate
            if (_gameActivity.IsGameOrGameModeActive)
            {
                const string skipMsg = "Scheduled maintenance blocked: a game or Game Mode is currently running.";
                _log?.Log("Info", skipMsg);
                return new MaintenanceRunResult(false, true, 0, 0, 0, 0, 0, skipMsg);
            }

            var settings = LoadSettings();

            if (!force && !IsDue())
            {
                return new MaintenanceRunResult(false, false, 0, 0, 0, 0, 0, "Scheduled maintenance is not due yet.");
            }

            // 2. Perform Cleaning
            var allJobs = _cleanerCatalogue.GetAllJobs();
            var selectedIds = _cleanerService.LoadSelectedJobIds(allJobs);

            // A job runs only if the user selected it and it is not the Recycle Bin job. When
            // IncludeBrowserCache is off, it also must not be in the BrowserCache group.
            var jobsToRun = allJobs
                .Where(j => selectedIds.Contains(j.Id))
                .Where(j => !j.IsRecycleBin) // Scheduled maintenance NEVER touches the Recycle Bin
                .Where(j => settings.IncludeBrowserCache || j.Group != CleanerGroup.BrowserCache) // Respect browser settings
                .ToList();

            var cleanResult = await _cleanerService.CleanAsync(jobsToRun, ct);

            // 3. Perform Health Checks
            var healthChecks = _healthChecker.CheckAll();
            // Status is compared to "Good" ignoring case, so "good" and "GOOD" count too; any
            // other status counts only toward the total.
            int goodCount = healthChecks.Count(h => h.Status.Equals("Good", StringComparison.OrdinalIgnoreCase));

            // 4. Update Settings
            settings.LastRunUtc = _clock.UtcNow;
            string freedStr = CleanerService.FormatSize(cleanResult.TotalFreedBytes);
            settings.LastSummary = $"Freed {freedStr}, {goodCount}/{healthChecks.Count} health checks good.";
            SaveSettings(settings);

            _log?.Log("Info", $"Scheduled maintenance completed: {settings.LastSummary}");

            return new MaintenanceRunResult(
                true,
                false,
                cleanResult.TotalFreedBytes,
                cleanResult.TotalDeletedCount,
                cleanResult.TotalSkippedCount,
                healthChecks.Count,
                goodCount,
                settings.LastSummary);
        }

        /// <summary>
        /// Returns null only when not due, which keeps "nothing to do" apart from the blocked
        /// result that RunMaintenanceAsync returns when a run is due but a game is active. The due
        /// state is checked again inside that call.
        /// </summary>
        public async Task<MaintenanceRunResult?> CheckAndRunIfDueAsync(CancellationToken ct = default)
        {
            if (!IsDue()) return null;
            return await RunMaintenanceAsync(false, ct);
        }
    }
}
