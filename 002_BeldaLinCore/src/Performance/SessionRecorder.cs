using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;
using BeldaLin.Core.GameMode;

namespace BeldaLin.Core.Performance;

/// <summary>
/// Record yourself playing with a given set of tweaks on, so you can see
/// FPS, frame times and peak temp for that bundle of tweaks.
/// Subscribes to the GameWatcher; during recording, polls the frame source for
/// per-frame data.
/// Only saves sessions that are at least 30 seconds (so a quick alt-tab or
/// launcher isn't "a session").
/// </summary>
public class SessionRecorder : IDisposable
{
    public event Action<SessionRecord>? SessionRecorded;

    public const int MaxRetainedSessions = 100;
    /// <summary>
    /// The live tail is trimmed back to this many frames only after it grows past twice the size.
    /// At 16,001 frames the oldest 8,001 are removed in one call, rather than one frame per drain.
    /// </summary>
    private const int LiveTailFrames = 8000;

    /// <summary>
    /// A session needs at least this many seconds of play to count as a
    /// result; otherwise it's dropped without saving.
    /// </summary>
    public const double MinSegmentSeconds = 30.0;

    /// <summary>
    /// Every dependency except the log is required. The constructor throws ArgumentNullException
    /// for any missing one.
    /// </summary>
    private readonly IAppDataStore _store;
    private readonly IFrameTimeSource _frameTimeSource;
    private readonly ThermalSampler _thermalSampler;
    private readonly GameWatcher _watcher;
    private readonly IClock _clock;
    private readonly Func<GameModeConfig?> _currentConfigProvider;
    private readonly Func<bool> _isGameModeActiveProvider;
    private readonly Func<bool> _isWindowsGameModeOnProvider;
    private readonly ILogSink? _log;

    /// <summary>
    /// Guards all the session and segment fields below. The game-watcher callbacks, the live poll
    /// and status reads can all arrive on different threads.
    /// </summary>
    private readonly object _lock = new();
    private bool _sessionActive;
    private string _currentGameExe = string.Empty;
    private DateTimeOffset _segmentStart;
    private bool _segmentGameModeOn;
    private bool _segmentWindowsGameModeOn;
    private string _fingerprint = string.Empty;
    private string _summary = string.Empty;
    private readonly List<double> _segmentFrames = new();
    private readonly List<double> _liveTail = new();
    private CaptureStatus _status = CaptureStatus.NotStarted;
    private string _statusReason = "Waiting for a game.";
    private bool _isSessionReportEnabled;
    /// <summary>
    /// Setting this re-evaluates the status at once, so the UI sees ReportTurnedOff or the current
    /// state without waiting for the next poll.
    /// </summary>
    public bool IsSessionReportEnabled
    {
        get => _isSessionReportEnabled;
        set
        {
            lock (_lock)
            {
                _isSessionReportEnabled = value;
                UpdateCurrentStatusLocked();
            }
        }
    }

    /// <summary>
    /// Reading this refreshes the status first, which drains pending frames as a side effect while
    /// a session is active.
    /// </summary>
    public CaptureStatus Status
    {
        get
        {
            lock (_lock)
            {
                UpdateCurrentStatusLocked();
                return _status;
            }
        }
    }

    /// <summary>
    /// Whether frames are recorded for the live timeline even with the
    /// session report off.
    /// </summary>
    public bool IsLiveTrackingEnabled { get; set; }

    /// <summary>
    /// Optional. Returns true when another component (the stutter watcher) is
    /// already recording this game's frames on its own per-game trace.
    /// When it does, this recorder stays out of the frame source entirely, so
    /// neither adds ETW sessions on game start.
    /// When unset or false, this recorder records frames itself.
    /// </summary>
    public Func<bool>? FrameSourceOwnedElsewhere { get; set; }

    /// <summary>
    /// Optional sink that receives every frame inter-arrival the moment it is
    /// drained off the capture source, in milliseconds. Used only to feed the
    /// stutter watcher's companion capture off the same ETW event stream with
    /// no second capture and no second ETW session.
    /// When nothing sets this, the recorder is behaviorally unchanged: the
    /// sink just is not called.
    /// </summary>
    public Action<IReadOnlyList<double>>? FrameTimesSink { get; set; }

    /// <summary>
    /// Subscribes to the watcher here. Dispose must run to detach these handlers.
    /// </summary>
    public SessionRecorder(
        IAppDataStore store,
        IFrameTimeSource frameTimeSource,
        ThermalSampler thermalSampler,
        GameWatcher watcher,
        IClock clock,
        Func<GameModeConfig?> currentConfigProvider,
        Func<bool> isGameModeActiveProvider,
        Func<bool> isWindowsGameModeOnProvider,
        ILogSink? log = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _frameTimeSource = frameTimeSource ?? throw new ArgumentNullException(nameof(frameTimeSource));
        _thermalSampler = thermalSampler ?? throw new ArgumentNullException(nameof(thermalSampler));
        _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _currentConfigProvider = currentConfigProvider ?? throw new ArgumentNullException(nameof(currentConfigProvider));
        _isGameModeActiveProvider = isGameModeActiveProvider ?? throw new ArgumentNullException(nameof(isGameModeActiveProvider));
        _isWindowsGameModeOnProvider = isWindowsGameModeOnProvider ?? throw new ArgumentNullException(nameof(isWindowsGameModeOnProvider));
        _log = log;

        _watcher.GameStarted += HandleGameStarted;
        _watcher.GameStopped += HandleGameStopped;
    }

    /// <summary>
    /// A throwing provider counts as "on". Segment switching compares this value, so a provider
    /// that only fails sometimes can flip the state and split a segment.
    /// </summary>
    private bool ReadWindowsGameMode()
    {
        try
        {
            return _isWindowsGameModeOnProvider();
        }
        catch
        {
            // Assume on when we cannot read the setting
            return true;
        }
    }

    /// <summary>
    /// Logs only on a real change of status or reason. Repeated polls with the same state stay
    /// silent.
    /// </summary>
    private void SetStatusLocked(CaptureStatus newStatus, string reason)
    {
        if (_status != newStatus || _statusReason != reason)
        {
            var oldStatus = _status;
            _status = newStatus;
            _statusReason = reason;
            _log?.Log("Info", $"[SessionRecorder] Capture status changed: {oldStatus} -> {newStatus} ({reason})");
        }
    }

    private void UpdateCurrentStatusLocked()
    {
        if (!IsSessionReportEnabled)
        {
            SetStatusLocked(CaptureStatus.ReportTurnedOff, "Session report is off — turn it on in Settings > Game Mode");
            return;
        }

        if (_sessionActive)
        {
            // NeedsElevation and SessionFailed are sticky for the rest of the session. Once set,
            // the source reporting healthy again does not return the status to Recording.
            if (_status == CaptureStatus.NeedsElevation || _frameTimeSource.Status == CaptureStatus.NeedsElevation)
            {
                SetStatusLocked(CaptureStatus.NeedsElevation, _frameTimeSource.ErrorMessage ?? "Needs administrator rights to record frames.");
                return;
            }
            if (_status == CaptureStatus.SessionFailed || _frameTimeSource.Status == CaptureStatus.SessionFailed || !_frameTimeSource.IsAvailable)
            {
                SetStatusLocked(CaptureStatus.SessionFailed, _frameTimeSource.ErrorMessage ?? "Frame data session failed.");
                return;
            }

            // Frames must be drained before the zero-frame check. Otherwise frames waiting in the
            // source would be missed and the status would wrongly report NoFramesSeen.
            DrainFrames();

            // Fifteen seconds into a segment with no frames at all, the status switches to
            // NoFramesSeen. A new segment restarts this clock.
            if ((_clock.UtcNow - _segmentStart).TotalSeconds >= 15 && _segmentFrames.Count == 0)
            {
                SetStatusLocked(CaptureStatus.NoFramesSeen, "No frames seen from this game. It likely uses DirectX 12 or Vulkan, which this recorder can't see yet.");
                return;
            }

            SetStatusLocked(CaptureStatus.Recording, $"Recording frames from {_currentGameExe}");
            return;
        }

        // Keep TooShort on screen instead of falling back to waiting.
        if (_status != CaptureStatus.TooShort)
        {
            SetStatusLocked(CaptureStatus.NotStarted, "Waiting for a game.");
        }
    }

    /// <summary>
    /// Treats UnauthorizedAccessException, Win32 error 5, any inner exception at any depth, or a
    /// message containing "access is denied" or "unauthorized" as a rights problem.
    /// </summary>
    private static bool IsAccessDenied(Exception ex)
    {
        if (ex is UnauthorizedAccessException) return true;
        if (ex is System.ComponentModel.Win32Exception w && w.NativeErrorCode == 5) return true;
        if (ex.InnerException != null && IsAccessDenied(ex.InnerException)) return true;
        var msg = ex.Message;
        return msg.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0 ||
               msg.IndexOf("unauthorized", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void HandleGameStarted(string exeName, int pid)
    {
        lock (_lock)
        {
            // Nothing to record when neither the session report nor live
            // tracking wants frames.
            if (!IsSessionReportEnabled && !IsLiveTrackingEnabled)
            {
                SetStatusLocked(CaptureStatus.ReportTurnedOff, "Session report is off — turn it on in Settings > Game Mode");
                return;
            }

            // If the stutter watcher is already recording this game's frames on
            // its own, do not start a second frame source for it. One ETW
            // session produces both frame data and stutter events, so two would
            // be pure waste.
            var frameSourceOwned = false;
            try
            {
                // A throwing ownership check counts as "not owned", so this recorder records
                // frames itself.
                frameSourceOwned = FrameSourceOwnedElsewhere?.Invoke() ?? false;
            }
            catch
            {
            }

            if (frameSourceOwned)
            {
                _log?.Log("Info", $"[SessionRecorder] Frames are recorded by the background watcher for {exeName}; not recording here.");
                // Returns without setting _sessionActive, so PollLive returns null and GameStopped
                // saves nothing for this game.
                return;
            }

            _sessionActive = true;
            _currentGameExe = exeName;
            // Clearing the last drain timestamp makes the first batch of the new game start its
            // deltas fresh. Without it, the first delta would span the gap between two games.
            _liveTail.Clear();
            _lastDrainTimestamp = null;
            BeginSegment();

            // The game exe has to be set on the source before Start so that it captures the right
            // process.
            if (_frameTimeSource is PresentMonFrameTimeSource pmSource)
            {
                pmSource.DetectedGameExe = exeName;
            }
            else if (_frameTimeSource is FallbackFrameTimeSource fallbackSource)
            {
                fallbackSource.DetectedGameExe = exeName;
            }

            // Uses the watcher's full set of game PIDs when it has one, and otherwise falls back
            // to the single PID from the event.
            var pids = _watcher.CurrentGamePids.Count > 0 
                ? _watcher.CurrentGamePids 
                : new HashSet<int> { pid };

            var startFailed = false;
            try
            {
                _frameTimeSource.Start(pids);
            }
            catch (Exception ex)
            {
                startFailed = true;
                _log?.Log("Warn", $"[SessionRecorder] Frame source failed to start: {ex.Message}");
                if (IsAccessDenied(ex))
                {
                    SetStatusLocked(CaptureStatus.NeedsElevation, "Needs administrator rights to record frames.");
                }
                else
                {
                    SetStatusLocked(CaptureStatus.SessionFailed, ex.Message);
                }
            }

            if (!startFailed)
            {
                // Start can return normally and still leave the source unusable. Its Status and
                // ErrorMessage are checked again here, and the error text decides between
                // NeedsElevation and SessionFailed.
                if (!_frameTimeSource.IsAvailable || _frameTimeSource.Status == CaptureStatus.NeedsElevation || _frameTimeSource.Status == CaptureStatus.SessionFailed)
                {
                    if (_frameTimeSource.Status == CaptureStatus.NeedsElevation || (_frameTimeSource.ErrorMessage?.IndexOf("administrator", StringComparison.OrdinalIgnoreCase) >= 0) || (_frameTimeSource.ErrorMessage?.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        SetStatusLocked(CaptureStatus.NeedsElevation, _frameTimeSource.ErrorMessage ?? "Needs administrator rights to record frames.");
                    }
                    else
                    {
                        SetStatusLocked(CaptureStatus.SessionFailed, _frameTimeSource.ErrorMessage ?? "Frame data unavailable");
                    }
                    _log?.Log("Warn", $"[SessionRecorder] Frame data unavailable: {_frameTimeSource.ErrorMessage}");
                }
                else if (IsSessionReportEnabled)
                {
                    SetStatusLocked(CaptureStatus.Recording, $"Recording frames from {exeName}");
                }
                else
                {
                    // If report is disabled, we only started it for the live timeline/sink frame-times, so don't flip status to Recording.
                    SetStatusLocked(CaptureStatus.ReportTurnedOff, "Session report is off — turn it on in Settings > Game Mode");
                }
            }

            // Thermal sampling starts even when frame capture failed, so a saved segment can still
            // carry a temperature summary.
            _thermalSampler.Start();
            _log?.Log("Info", $"[SessionRecorder] Recording started for {exeName} (PID {pid}, GameModeOn: {_segmentGameModeOn}, WindowsGameModeOn: {_segmentWindowsGameModeOn})");
        }
    }

    /// <summary>
    /// Start a new segment right now: capture the current tweak state and
    /// fingerprint as this segment's attributes, and clear the frames that
    /// belong to the previous segment (those were already drained into it).
    /// </summary>
    private void BeginSegment()
    {
        _segmentStart = _clock.UtcNow;
        _segmentGameModeOn = _isGameModeActiveProvider();
        // Read tweaks windows game mode
        _segmentWindowsGameModeOn = ReadWindowsGameMode();
        var cfg = _currentConfigProvider();
        _fingerprint = SettingsFingerprint.Compute(cfg);
        _summary = SettingsFingerprint.GetSummary(cfg);
        _segmentFrames.Clear();
    }

    private double? _lastDrainTimestamp;

    private void DrainFrames()
    {
        var newFrames = _frameTimeSource.Drain();
        if (newFrames.Count == 0) return;

        var sink = FrameTimesSink;
        if (sink != null)
        {
            var deltas = new List<double>(newFrames.Count);
            // Inputs are timestamps in milliseconds and the sink receives gaps between them. On
            // the first batch of a game the first frame has no predecessor and is skipped. For
            // example, stamps 100, 116.7, 133.4 give the deltas 16.7 and 16.7.
            double prevT = _lastDrainTimestamp ?? newFrames[0];
            for (int i = (_lastDrainTimestamp == null) ? 1 : 0; i < newFrames.Count; i++)
            {
                var delta = newFrames[i] - prevT;
                prevT = newFrames[i];
                // Gaps of zero or less, and gaps over 2000 ms, are dropped from the sink only. The
                // segment and the live tail still receive every raw timestamp.
                if (delta > 0 && delta <= 2000)
                    deltas.Add(delta);
            }
            if (deltas.Count > 0)
            {
                // A throwing sink is ignored so that it cannot stop frames from reaching the
                // segment.
                try { sink(deltas); } catch { }
            }
        }
        // Carrying the last timestamp across drains lets the first delta of the next batch span
        // the boundary between the two batches.
        _lastDrainTimestamp = newFrames[newFrames.Count - 1];

        _segmentFrames.AddRange(newFrames);
        _liveTail.AddRange(newFrames);
        if (_liveTail.Count > LiveTailFrames * 2)
            _liveTail.RemoveRange(0, _liveTail.Count - LiveTailFrames);
    }

    /// <summary>
    /// Turn whatever is in _segmentFrames into a SessionRecord and save it,
    /// if the segment is long enough. Shared by the mid-game segment switch
    /// and the end-of-game finalize. Assumes _lock is already held.
    /// </summary>
    private SessionRecord? CloseSegment(DateTimeOffset? endAt = null)
    {
        // Assumes the caller has already drained frames. Anything still waiting in the source is
        // left out of this record.
        var end = endAt ?? _clock.UtcNow;
        var durationSeconds = (end - _segmentStart).TotalSeconds;

        // Nothing is saved when the report is off, even if frames were gathered for live tracking.
        // A segment of 29.9 s is also dropped.
        if (!IsSessionReportEnabled || durationSeconds < MinSegmentSeconds)
        {
            return null; // too short, or report is off; nothing to save
        }

        var stats = FrameStats.CalculateFromTimestamps(_segmentFrames.ToArray());
        var thermalSummary = _thermalSampler.GetSummary();
        var record = new SessionRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            GameExe = _currentGameExe,
            DisplayName = _currentGameExe,
            StartTime = _segmentStart,
            EndTime = end,
            DurationSeconds = durationSeconds,
            IsGameModeOn = _segmentGameModeOn,
            IsWindowsGameModeOn = _segmentWindowsGameModeOn,
            SettingsFingerprint = _fingerprint,
            SettingsSummary = _summary,
            FrameStats = stats,
            ThermalSummary = thermalSummary,
            WindowMedians10s = ProofCalculator.ComputeWindowMedians(stats.ValidFrameTimes, 10_000)
        };

        SaveSession(record);
        _log?.Log("Info", $"[SessionRecorder] Session report ready: {record.GameExe} ({record.DurationSeconds:F0}s, avg {record.FrameStats.AvgFps:F1} FPS)");

        return record;
    }

    /// <summary>
    /// If Game Mode or Windows Game Mode has been switched since the
    /// current segment started, close what we have so far as its own session
    /// (if it is long enough) and start a fresh segment stamped with the new
    /// state. This is what keeps "Gaming Mode" and "Without Gaming Mode" rows
    /// separate when you flip Game Mode on or off mid-game.
    /// Returns the closed segment's record, or null if nothing was saved.
    /// Assumes _lock is already held. Does nothing if the state has not changed.
    /// </summary>
    private SessionRecord? SwitchSegmentIfStateChanged(DateTimeOffset? end = null)
    {
        // Compares against the state captured by BeginSegment. Any difference in either flag
        // closes the segment.
        var currentGameModeOn = _isGameModeActiveProvider();
        var currentWindowsGameModeOn = ReadWindowsGameMode();
        if (currentGameModeOn == _segmentGameModeOn && currentWindowsGameModeOn == _segmentWindowsGameModeOn) return null;

        var closedRecord = CloseSegment(end);
        // BeginSegment clears _segmentFrames, so CloseSegment has to run first or the closed
        // segment's frames are lost.
        BeginSegment();

        // Restarting the sampler ties the thermal summary to the new segment. During shutdown
        // _sessionActive is already false, so the sampler stays stopped.
        if (_sessionActive) _thermalSampler.Start();

        return closedRecord;
    }

    public bool HasFrames()
    {
        lock (_lock)
        {
            if (!_sessionActive) return false;
            DrainFrames();
            return _segmentFrames.Count > 0;
        }
    }

    /// <summary>
    /// Lets another component take over frame capture mid-game. No segment is saved and the
    /// gathered frames are discarded.
    /// </summary>
    public void StopOwnRecording()
    {
        lock (_lock)
        {
            if (!_sessionActive) return;
            _sessionActive = false;
            try { _frameTimeSource.Stop(); } catch { }
            try { _thermalSampler.Stop(); } catch { }
            _segmentFrames.Clear();
            _liveTail.Clear();
            _log?.Log("Info", "[SessionRecorder] Stopped own frame recording; the background watcher takes over.");
        }
    }

    private void HandleGameStopped()
    {
        var toSave = new List<SessionRecord>();

        lock (_lock)
        {
            if (!_sessionActive) return;

            // Measured before any segment switch. The TooShort status below therefore reflects the
            // segment that was current when the game stopped.
            // The game ended when the watcher last saw it, not when its grace period ran out.
            var end = _watcher.LastSeenUtc ?? _clock.UtcNow;
            var hadSegment = (end - _segmentStart).TotalSeconds;
            _sessionActive = false;

            // The sources are stopped before the final drain, so frames that arrive during
            // shutdown are still included.
            _frameTimeSource.Stop();
            _thermalSampler.Stop();
            DrainFrames();

            // If the tweak state changed since the segment started, close the
            // old segment first, then close whatever segment is current.
            var interim = SwitchSegmentIfStateChanged(end);
            if (interim != null) toSave.Add(interim);

            var final = CloseSegment(end);
            if (final != null) toSave.Add(final);

            _segmentFrames.Clear();
            _liveTail.Clear();

            if (!IsSessionReportEnabled)
            {
                SetStatusLocked(CaptureStatus.ReportTurnedOff, "Session report is off — turn it on in Settings > Game Mode");
            }
            else if (hadSegment < MinSegmentSeconds)
            {
                SetStatusLocked(CaptureStatus.TooShort, "Session was shorter than 30 seconds, so it wasn't saved.");
            }
            else
            {
                SetStatusLocked(CaptureStatus.NotStarted, "Waiting for a game.");
            }
        }

        // Raise the event outside _lock: a slow subscriber shouldn't hold up
        // the live timeline or game watching.
        foreach (var record in toSave) SessionRecorded?.Invoke(record);
    }

    /// <summary>
    /// Mid-session poll from the live timeline: drains frames,
    /// switches segments if the Game Mode state changed, and computes live
    /// stats over the tail window.
    /// Null if no game is active.
    /// </summary>
    public LiveFrameStats? PollLive()
    {
        SessionRecord? closedSegment;
        LiveFrameStats? stats;

        lock (_lock)
        {
            if (!_sessionActive) return null;

            DrainFrames();
            UpdateCurrentStatusLocked();
            closedSegment = SwitchSegmentIfStateChanged();

            // The live stats read at most the newest 8,000 frames, even though the tail may hold
            // up to 16,000 between trims.
            var n = Math.Min(_liveTail.Count, LiveTailFrames);
            stats = LiveFrameStats.Compute(_liveTail.GetRange(_liveTail.Count - n, n), 5_000);
        }

        // The event is raised outside the lock, as in HandleGameStopped.
        if (closedSegment != null) SessionRecorded?.Invoke(closedSegment);
        return stats;
    }

    public RecordingStatus GetStatus()
    {
        lock (_lock)
        {
            UpdateCurrentStatusLocked();
            if (!_sessionActive)
            {
                // When idle, Windows Game Mode is reported as on rather than read from the
                // provider.
                return new RecordingStatus(false, string.Empty, false, IsWindowsGameModeOn: true, 0, 0, _frameTimeSource.IsAvailable, _frameTimeSource.ErrorMessage, _status, _statusReason);
            }

            return new RecordingStatus(
                true,
                _currentGameExe,
                _segmentGameModeOn,
                _segmentWindowsGameModeOn,
                (_clock.UtcNow - _segmentStart).TotalSeconds,
                _segmentFrames.Count,
                _frameTimeSource.IsAvailable,
                _frameTimeSource.ErrorMessage,
                _status,
                _statusReason);
        }
    }

    public string GetSessionsDirectory()
    {
        // Creates the folder on every call, so callers never need to check whether it exists.
        var dir = Path.Combine(_store.Folder, "sessions");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void SaveSession(SessionRecord record)
    {
        var dir = GetSessionsDirectory();
        // File names are minted fresh from the start time and the game's
        // exe name, so they sort in the order the sessions happened.
        var safeExe = string.Concat(record.GameExe.Split(Path.GetInvalidFileNameChars()));
        // Takes up to six characters of the id. With the 32-character "N" GUID format this is
        // always six hex characters, which keeps two sessions starting in the same second under
        // distinct names.
        var shortId = record.Id.Substring(0, Math.Min(6, record.Id.Length));
        var fileName = $"{record.StartTime:yyyyMMdd-HHmmss}-{safeExe}-{shortId}.json";
        var path = Path.Combine(dir, fileName);
        var tempPath = path + ".tmp";
        var json = System.Text.Json.JsonSerializer.Serialize(record, JsonOptions);
        // Writing to a .tmp file and then moving it means a reader never sees a half-written
        // .json. A leftover .tmp is not matched by the "*.json" patterns in retention or loading.
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, path, overwrite: true);
        ApplyRetention(dir);
    }

    public void ApplyRetention(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            var files = Directory.GetFiles(dir, "*.json")
                .Select(f => new FileInfo(f))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Names sort oldest first by their timestamp prefix, so the first entries are the ones
            // deleted. For example, 103 files means the first 3 are removed.
            if (files.Count > MaxRetainedSessions)
            {
                var toDeleteCount = files.Count - MaxRetainedSessions;
                for (int i = 0; i < toDeleteCount; i++)
                {
                    // A file that cannot be deleted is skipped and stays on disk, so the folder
                    // can stay above the limit until a later save succeeds.
                    try { files[i].Delete(); } catch { }
                }
            }
        }
        catch { }
    }

    public IReadOnlyList<SessionRecord> LoadAllSessions()
    {
        var list = new List<SessionRecord>();
        try
        {
            var dir = GetSessionsDirectory();
            if (!Directory.Exists(dir)) return list;

            // Sorted newest first by name. Files that fail to read or parse are skipped silently.
            var files = Directory.GetFiles(dir, "*.json")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var file in files)
            {
                try
                {
                    var json = File.ReadAllText(file.FullName);
                    var record = System.Text.Json.JsonSerializer.Deserialize<SessionRecord>(json, JsonOptions);
                    if (record != null)
                    {
                        list.Add(record);
                    }
                }
                catch { }
            }
        }
        catch { }
        return list;
    }

    public void Dispose()
    {
        // Unsubscribing stops game events from reaching a recorder whose sources are disposed.
        _watcher.GameStarted -= HandleGameStarted;
        _watcher.GameStopped -= HandleGameStopped;
        _thermalSampler.Dispose();
        _frameTimeSource.Dispose();
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
