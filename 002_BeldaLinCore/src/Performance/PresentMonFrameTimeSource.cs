/*
 * Captures per-frame times by launching an external PresentMon capture that writes a new CSV under
 * a captures folder. Start resets state, finds the executable (an explicit path, a locator, or a
 * default search), prunes old CSVs and launches the capture process. StopInternal ends the named
 * session, waits for or kills the process and, only while Status is still Recording, parses the
 * CSV. It then picks one app/PID group and builds raw frame times and cumulative timestamps from
 * it. Drain hands out the timestamps once. Start, Stop, Drain and Dispose share one lock, and
 * after Dispose every Start fails with SessionFailed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.Performance
{
    public sealed class PresentMonFrameTimeSource : IFrameTimeSource, IDisposable
    {
        /// <summary>
        /// Starts both the long-running capture process and the short stop command.
        /// </summary>
        private readonly IProcessLauncher _launcher;
        private readonly string _capturesFolder;
        private readonly IPresentMonLocator? _locator;
        /// <summary>
        /// Not readonly because Start may replace it with the locator's result or the default
        /// search.
        /// </summary>
        private string _presentMonExePath;
        private readonly string? _ownExeName;

        /// <summary>
        /// Start sets this back to true each time; only a locate or launch failure sets it to
        /// false.
        /// </summary>
        public bool IsAvailable { get; private set; } = true;
        public string ErrorMessage { get; private set; }
        public CaptureStatus Status { get; private set; }

        /// <summary>
        /// Called with the capture process id right after launch; its exceptions are swallowed, so
        /// a failing assigner never fails a capture that has started.
        /// </summary>
        public Action<int>? JobAssigner { get; set; }
        public string? DetectedGameExe { get; set; }
        
        /// <summary>
        /// Every capture uses this one name, so the start arguments' stop-existing flag and the
        /// stop command both target the same session.
        /// </summary>
        public const string SessionName = "BeldaLin-PresentMon";
        public string? CurrentSessionName { get; private set; }
        public string? CurrentCsvPath { get; private set; }
        /// <summary>
        /// Set only when a parse finds frames for the chosen group; Start clears it.
        /// </summary>
        public (string App, int PID)? SelectedTarget { get; private set; }
        /// <summary>
        /// Returns the current list object, which Start clears in place while a successful parse
        /// swaps in a new list.
        /// </summary>
        public IReadOnlyList<double> TargetFrameTimes => _rawFrameTimes;

        private IProcessHandle? _runningProcess;
        /// <summary>
        /// Consulted after parsing as a second chance when the detected game name did not match the
        /// pick.
        /// </summary>
        private IReadOnlySet<int> _targetPids = new HashSet<int>();
        private readonly object _lock = new object();
        private bool _isDisposed;

        /// <summary>
        /// Cumulative milliseconds starting at 0, so it holds one entry more than the frame times
        /// it came from.
        /// </summary>
        private readonly List<double> _timestamps = new List<double>();
        private List<double> _rawFrameTimes = new List<double>();

        /// <summary>
        /// Passes no explicit path, so the path starts empty and the first Start asks the locator.
        /// </summary>
        public PresentMonFrameTimeSource(IProcessLauncher launcher, IPresentMonLocator? locator, string? capturesFolder = null, string? detectedGameExe = null, string? ownExeName = null)
            : this(launcher, capturesFolder, null, detectedGameExe, ownExeName, locator)
        {
        }

        /// <summary>
        /// Inicializuje novou instance <see cref="PresentMonFrameTimeSource"/> s přímou cestou k EXE.
        /// </summary>
        public PresentMonFrameTimeSource(IProcessLauncher launcher, string? capturesFolder = null, string? presentMonExePath = null, string? detectedGameExe = null, string? ownExeName = null, IPresentMonLocator? locator = null)
        {
            _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));

            // Automatic injection of Windows Job Object KillOnClose in real mode
            if (launcher is BeldaLin.Core.Platform.RealProcessLauncher)
            {
                // Only the real launcher gets a default job assigner; any other launcher leaves
                // JobAssigner null unless a caller sets it.
                JobAssigner = (pid) => BeldaLin.Core.Platform.KillOnCloseJob.Assign(pid);
            }

            // A blank folder falls back to a captures subfolder of the default app data folder.
            _capturesFolder = string.IsNullOrWhiteSpace(capturesFolder)
                ? Path.Combine(RealAppDataStore.DefaultFolder(), "captures")
                : capturesFolder;
            _locator = locator;
            // With no path and a locator, the path stays empty so Start asks the locator later;
            // with no locator the default search runs now.
            _presentMonExePath = string.IsNullOrWhiteSpace(presentMonExePath)
                ? (locator != null ? string.Empty : ResolveDefaultPresentMonPath())
                : presentMonExePath;
            DetectedGameExe = detectedGameExe;
            _ownExeName = ownExeName;
        }

        /// <summary>
        /// Inicializuje novou instance <see cref="PresentMonFrameTimeSource"/> s výchozími cestami z úložiště.
        /// </summary>
        public PresentMonFrameTimeSource(IProcessLauncher launcher, IAppDataStore appDataStore, string? presentMonExePath = null, string? detectedGameExe = null, string? ownExeName = null)
            : this(launcher, appDataStore != null ? Path.Combine(appDataStore.Folder, "captures") : null, presentMonExePath, detectedGameExe, ownExeName, null)
        {
        }

        /// <summary>
        /// Inicializuje novou instance <see cref="PresentMonFrameTimeSource"/> s dynamickým vyhledávačem pro produkční prostředí.
        /// </summary>
        public PresentMonFrameTimeSource(IProcessLauncher launcher, IAppDataStore appDataStore, IPresentMonLocator locator, string? detectedGameExe = null, string? ownExeName = null)
            : this(launcher, appDataStore != null ? Path.Combine(appDataStore.Folder, "captures") : null, null, detectedGameExe, ownExeName, locator)
        {
        }

        /// <summary>
        /// Vyhledá výchozí cestu k PresentMon pro produkční prostředí.
        /// </summary>
        public static string ResolveDefaultPresentMonPath()
        {
            // 1. AppContext.BaseDirectory (Produkční instalace)
            string baseDir = AppContext.BaseDirectory;

            // tools/PresentMon/PresentMon-2.6.0-x64.exe
            string path1 = Path.Combine(baseDir, "tools", "PresentMon", "PresentMon-2.6.0-x64.exe");
            // Locations are tried in this order, and the first existing file wins.
            if (File.Exists(path1)) return path1;

            // third_party/PresentMon/PresentMon-2.6.0-x64.exe
            string path2 = Path.Combine(baseDir, "third_party", "PresentMon", "PresentMon-2.6.0-x64.exe");
            if (File.Exists(path2)) return path2;

            // přímo vedle .exe
            string path3 = Path.Combine(baseDir, "PresentMon-2.6.0-x64.exe");
            if (File.Exists(path3)) return path3;

            // 2. Starý Dev fallback pro zpětnou kompatibilitu (../../../../third_party/...)
            try
            {
                // GetFullPath can throw on an unusual base path; the catch lets the search move
                // on.
                string devPath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "third_party", "PresentMon", "PresentMon-2.6.0-x64.exe"));
                if (File.Exists(devPath)) return devPath;
            }
            catch { }

            // 3. Fallback do root adresáře projektu kvůli kompatibilitě testů
            string rootPath = Path.Combine(System.Environment.CurrentDirectory, "third_party", "PresentMon", "PresentMon-2.6.0-x64.exe");
            // Resolved against the process's current directory, not the base directory.
            if (File.Exists(rootPath)) return rootPath;

            // Fallback default
            return path2;
        }

        /// <summary>
        /// Vyčistí stará CSV trasování starší než zadaný čas (default 7 dní).
        /// </summary>
        public static int CleanupOldCaptures(string capturesFolder, TimeSpan? maxAge = null, DateTime? nowUtc = null)
        {
            // A blank or missing folder deletes nothing and returns 0.
            if (string.IsNullOrWhiteSpace(capturesFolder) || !Directory.Exists(capturesFolder)) return 0;
            TimeSpan age = maxAge ?? TimeSpan.FromDays(7);
            // With nowUtc at T and the default age, a CSV last written 8 days before T is deleted
            // and one written 6 days before T is kept.
            DateTime cutoff = (nowUtc ?? DateTime.UtcNow) - age;
            int deletedCount = 0;

            try
            {
                var di = new DirectoryInfo(capturesFolder);
                foreach (var file in di.EnumerateFiles("*.csv"))
                {
                    // A file that cannot be read or deleted is skipped so the rest are still
                    // handled, and it is not counted.
                    try
                    {
                        if (file.LastWriteTimeUtc < cutoff)
                        {
                            file.Delete();
                            deletedCount++;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return deletedCount;
        }

        public void Start(IReadOnlySet<int> targetPids)
        {
            lock (_lock)
            {
                // A disposed source reports failure through Status and ErrorMessage instead of
                // throwing.
                if (_isDisposed)
                {
                    Status = CaptureStatus.SessionFailed;
                    ErrorMessage = "Object is disposed.";
                    return;
                }

                // Ends any capture still running before the reset; results that this stop parses
                // are cleared just below.
                StopInternal();

                _timestamps.Clear();
                _rawFrameTimes.Clear();
                SelectedTarget = null;
                // A null set becomes empty, so the PID filter later selects nothing.
                _targetPids = targetPids ?? new HashSet<int>();
                IsAvailable = true;
                ErrorMessage = null;
                // Set before locating; StopInternal parses only in this state, and each failure
                // path below replaces it with SessionFailed.
                Status = CaptureStatus.Recording;

                // Runs with the default seven-day age on every start.
                CleanupOldCaptures(_capturesFolder);

                // A locator is consulted when the path is blank or the file is missing; without
                // one, only a blank path triggers the default search and a stale non-blank path
                // fails below.
                if (string.IsNullOrWhiteSpace(_presentMonExePath) || !File.Exists(_presentMonExePath))
                {
                    if (_locator != null)
                    {
                        try
                        {
                            _presentMonExePath = _locator.Locate();
                        }
                        catch (Exception ex)
                        {
                            IsAvailable = false;
                            Status = CaptureStatus.SessionFailed;
                            ErrorMessage = $"PresentMon was not found: {ex.Message}";
                            return;
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(_presentMonExePath))
                    {
                        _presentMonExePath = ResolveDefaultPresentMonPath();
                    }
                }

                // Checked again because the locator or default search may return a path that does
                // not exist.
                if (!File.Exists(_presentMonExePath))
                {
                    IsAvailable = false;
                    Status = CaptureStatus.SessionFailed;
                    ErrorMessage = $"PresentMon executable not found at '{_presentMonExePath}'.";
                    return;
                }

                try
                {
                    Directory.CreateDirectory(_capturesFolder);
                    CurrentSessionName = SessionName;
                    // The N format gives 32 hex digits without hyphens, so each capture gets its
                    // own file.
                    CurrentCsvPath = Path.Combine(_capturesFolder, $"BeldaLin-{Guid.NewGuid():N}.csv");

                    string args = BuildStartArguments(CurrentCsvPath, CurrentSessionName);

                    _runningProcess = _launcher.Start(_presentMonExePath, args);
                    
                    try
                    {
                        JobAssigner?.Invoke(_runningProcess.Id);
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    IsAvailable = false;
                    Status = CaptureStatus.SessionFailed;
                    ErrorMessage = $"Failed to start PresentMon: {ex.Message}";
                    // Status is already SessionFailed here, so this only tidies up any launched
                    // process and skips parsing.
                    StopInternal();
                }
            }
        }

        public static string BuildStartArguments(string csvPath, string sessionName)
        {
            // Paths are wrapped in quotes so folders with spaces survive as one argument.
            return $"--output_file \"{csvPath}\" --session_name \"{sessionName}\" --stop_existing_session --v1_metrics --no_console_stats";
        }

        public static string BuildStopArguments(string sessionName)
        {
            return $"--session_name \"{sessionName}\" --terminate_existing_session";
        }

        public void Stop()
        {
            lock (_lock)
            {
                StopInternal();
            }
        }

        private void StopInternal()
        {
            string? sessionName = CurrentSessionName;
            string? csvPath = CurrentCsvPath;

            // The stop command runs only when a capture process exists and the executable is still
            // there; it gets at most three seconds and its errors are ignored.
            if (_runningProcess != null && !string.IsNullOrEmpty(sessionName) && File.Exists(_presentMonExePath))
            {
                try
                {
                    string stopArgs = BuildStopArguments(sessionName);
                    using (var stopProcess = _launcher.Start(_presentMonExePath, stopArgs))
                    {
                        stopProcess?.WaitForExit(TimeSpan.FromSeconds(3));
                    }
                }
                catch
                {
                }
            }

            if (_runningProcess != null)
            {
                try
                {
                    // A capture process still running three seconds after the stop request is
                    // killed.
                    if (!_runningProcess.WaitForExit(TimeSpan.FromSeconds(3)) || !_runningProcess.HasExited)
                    {
                        _runningProcess.Kill();
                    }
                }
                catch
                {
                }
                finally
                {
                    // Cleared in finally so a later stop call skips process handling even if
                    // waiting or killing threw.
                    _runningProcess.Dispose();
                    _runningProcess = null;
                }
            }

            // After a successful parse Status is NotStarted, and after a failure it is
            // SessionFailed, so repeated Stop or Dispose calls never reparse.
            if (Status == CaptureStatus.Recording)
            {
                if (!string.IsNullOrEmpty(csvPath) && File.Exists(csvPath))
                {
                    try
                    {
                        // Open with FileShare.ReadWrite 
                        using (var stream = new FileStream(csvPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            // Groups are keyed by application name and process id; each value is a
                            // list of frame times, added up below as milliseconds.
                            var groupedFrames = PresentMonCsvParser.Parse(reader);
                            var selected = SelectTarget(groupedFrames, DetectedGameExe, _ownExeName);
                            string? gameExe = DetectedGameExe;
                            // True only when a pick exists and its app name matches the detected
                            // game, with or without the .exe suffix.
                            bool gameMatched = selected is { } pick && !string.IsNullOrWhiteSpace(gameExe) && MatchesExeName(pick.App, gameExe.Trim());
                            var pidFrames = groupedFrames.Where(kvp => _targetPids.Contains(kvp.Key.processId)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                            // When the game was not matched, the pick is redone among the target
                            // PID groups, and the earlier pick is kept if that yields nothing.
                            if (!gameMatched && pidFrames.Count > 0)
                            {
                                selected = SelectTarget(pidFrames, gameExe, _ownExeName) ?? selected;
                            }

                            // A pick is used only if the full parse holds it with at least one
                            // frame.
                            if (selected != null && groupedFrames.TryGetValue(selected.Value, out var frameTimes) && frameTimes.Count > 0)
                            {
                                SelectedTarget = selected.Value;
                                _rawFrameTimes = frameTimes.ToList();
                                
                                _timestamps.Clear();
                                // Frame times 16.7 and 16.6 become timestamps 0, 16.7 and 33.3.
                                _timestamps.Add(0.0);
                                double elapsedMs = 0.0;
                                for (int i = 0; i < frameTimes.Count; i++)
                                {
                                    elapsedMs += frameTimes[i];
                                    _timestamps.Add(elapsedMs);
                                }

                                // Leaving Recording marks the parse as done.
                                Status = CaptureStatus.NotStarted;
                            }
                            else
                            {
                                Status = CaptureStatus.NoFramesSeen;
                                ErrorMessage = "No frames captured for target.";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Status = CaptureStatus.SessionFailed;
                        ErrorMessage = $"Failed to parse capture CSV: {ex.Message}";
                    }
                }
                else
                {
                    Status = CaptureStatus.NoFramesSeen;
                    ErrorMessage = "Capture file was not created.";
                }
            }
        }

        /// <summary>
        /// Vybere nejlepší cíl z naparsovaných snímků.
        /// </summary>
        public static (string App, int PID)? SelectTarget(IReadOnlyDictionary<(string App, int PID), IReadOnlyList<double>> groupedFrames, string? detectedGameExe = null, string? ownExeName = null)
        {
            // A null or empty map has no target.
            if (groupedFrames == null || groupedFrames.Count == 0) return null;

            // 1. Prioritizace podle DetectedGameExe
            if (!string.IsNullOrWhiteSpace(detectedGameExe))
            {
                // Only the file name part is compared, so a full path still matches.
                string targetName = Path.GetFileName(detectedGameExe.Trim());
                // The group with the most frames wins; OrderByDescending is stable, so ties keep
                // dictionary enumeration order.
                var matching = groupedFrames
                    .Where(kvp => MatchesExeName(kvp.Key.App, targetName))
                    .OrderByDescending(kvp => kvp.Value.Count)
                    .ToList();

                if (matching.Count > 0)
                {
                    return matching[0].Key;
                }
            }

            // 2. Fallback: hledání hry podle počtu snímků, vyloučení systémových procesů a vlastní aplikace
            var top = groupedFrames
                .Where(kvp => !IsExcluded(kvp.Key.App, ownExeName))
                .OrderByDescending(kvp => kvp.Value.Count)
                .FirstOrDefault();

            // On an empty sequence FirstOrDefault gives a pair with key (null, 0) and a null
            // value; this check rejects it, as well as a top group with no frames.
            if (top.Key != (null, 0) && top.Value != null && top.Value.Count > 0)
            {
                return top.Key;
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive match on file names where either side may omit .exe: "Game.exe" matches
        /// "game" and "game" matches "Game.exe".
        /// </summary>
        private static bool MatchesExeName(string app, string target)
        {
            string a = Path.GetFileName(app).Trim();
            string t = Path.GetFileName(target).Trim();

            if (string.Equals(a, t, StringComparison.OrdinalIgnoreCase)) return true;

            if (a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.Substring(0, a.Length - 4), t, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a, t.Substring(0, t.Length - 4), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        private static bool IsExcluded(string app, string? ownExeName)
        {
            string a = Path.GetFileName(app).Trim();

            // Fixed names are matched with or without the .exe suffix.
            if (string.Equals(a, "dwm.exe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "dwm", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "explorer.exe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "explorer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "BeldaLin.exe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "BeldaLin", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "GameBoostinator.exe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "GameBoostinator", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The caller-given name uses the same suffix-tolerant match.
            if (!string.IsNullOrWhiteSpace(ownExeName) && MatchesExeName(a, ownExeName))
            {
                return true;
            }

            return false;
        }

        public IReadOnlyList<double> Drain()
        {
            lock (_lock)
            {
                // Returns a copy and empties the list, so a second call returns nothing until
                // another parse refills it.
                var arr = _timestamps.ToArray();
                _timestamps.Clear();
                return arr;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_isDisposed) return;
                // The flag is set before stopping, so a Start that runs afterwards fails instead
                // of starting a new capture.
                _isDisposed = true;
                StopInternal();
            }
        }
    }
}
