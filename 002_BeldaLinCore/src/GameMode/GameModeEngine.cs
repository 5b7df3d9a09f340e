/*
 * Switches a machine into a game mode and back again. TurnOn runs a fixed chain of steps: stop
 * services, close apps, freeze apps, cage apps, set the timer resolution, change the Windows Game
 * Mode registry setting, apply the audio profile, change power and processor power, and change
 * displays. Each step writes what it changed into one RestoreState, which RestoreStore saves
 * between steps. TurnOffCore undoes those records in a different order, deletes the store only
 * when every counted restore succeeds, and otherwise saves a pruned state with Stage
 * "RestoreIncomplete". A one-slot semaphore lets only one of TurnOn, TurnOffCore and
 * TryMutateActiveState run at a time, and CheckForLeftover repairs leftover state at startup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Audio;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Protection;
using Microsoft.Win32;
namespace BeldaLin.Core.GameMode
{
    public class GameModeEngine : IDisposable, IRestoreStateOwner
    {
        
        public const string StatusActive = "STATUS: GAME MODE ACTIVE";
        public const string StatusNormal = "STATUS: NORMAL DESKTOP";

        public RestoreStore RestoreStore => _restoreStore;

        /// <summary>
        /// Active means a saved state exists, not that the last TurnOn succeeded. A "Starting"
        /// state left by a crash or a "RestoreIncomplete" state left by a partial TurnOff both
        /// count, and both make TurnOn refuse until TurnOff clears them.
        /// </summary>
        public bool IsActive => _restoreStore.Exists();

        /// <summary>
        /// The semaphore has one slot, so a count of 0 means a TurnOn, TurnOff or mutation holds it
        /// right now. This is only a snapshot and may change before the caller acts on it.
        /// </summary>
        public bool IsBusy => _gate.CurrentCount == 0;

        /// <summary>
        /// Adapter for callers that do not need the mid-mutation save callback; the persist action
        /// is simply dropped.
        /// </summary>
        public bool TryMutateActiveState(Func<RestoreState, bool> mutate)
            => TryMutateActiveState((state, _) => mutate(state));

        public bool TryMutateActiveState(Func<RestoreState, Action, bool> mutate)
        {
            // Wait(0) does not block. If a TurnOn or TurnOff is running, the mutation is skipped
            // and the caller gets false instead of waiting for the long sequence to finish.
            if (!_gate.Wait(0))
            {
                return false;
            }
            try
            {
                // The callback given to mutate saves the same state object Update passes in, so a
                // mutation can persist part-way through. The method returns true whenever the gate
                // was taken and Update did not throw, whatever mutate itself returned.
                _restoreStore.Update(state => mutate(state, () => _restoreStore.Save(state)));
                return true;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Reads the flag from the stored state on every call rather than caching it; no state, or
        /// a Load that yields null, gives false.
        /// </summary>
        public bool StartedByAuto => IsActive && (_restoreStore.Load()?.StartedByAuto ?? false);

        /// <summary>
        /// Serializes TurnOn, TurnOffCore and TryMutateActiveState. Dispose releases it, so no
        /// method that waits on it may run after Dispose.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        private readonly IProcessLister _processLister;
        private readonly IServiceQuery _serviceQuery;
        private readonly IServiceControl _serviceControl;
        private readonly IProcessControl _processControl;
        private readonly IPowerControl _powerControl;
        private readonly IProcessStarter _processStarter;
        private readonly IAppDataStore _appDataStore;
        private readonly IClock _clock;
        private readonly ILogSink _log;
        private readonly Func<ProtectionPolicy> _policyFactory;
        /// <summary>
        /// Passed through unchanged to each CageEnforcer; null is allowed and left for the enforcer
        /// to interpret.
        /// </summary>
        private readonly TimeSpan? _enforcerInterval;
        private readonly IDisplayControl _displayControl;
        private readonly RestoreStore _restoreStore;
        private readonly GameGuard _gameGuard;
        private readonly GameExeIndex? _gameExeIndex;
        private readonly IProcessSnapshot? _processSnapshot;
        private readonly GameWatcher? _gameWatcher;
        private readonly ITimerResolution? _timerResolution;
        private readonly IRegistry? _registry;
        private readonly IPowerSettings? _powerSettings;
        /// <summary>
        /// Id of the timer resolution request this process holds, with 0 meaning none. It is set by
        /// TurnOn and CheckForLeftover, and cleared after a successful restore in TurnOffCore or a
        /// release in ReleaseTimer.
        /// </summary>
        private uint _heldTimerRequest;
        /// <summary>
        /// These three audio fields are filled only by ConfigureAudio, not by any constructor.
        /// Until then they are null and are passed to AudioStep as they are.
        /// </summary>
        private IAudioDefaults? _audioDefaults;
        private IAudioLevels? _audioLevels;
        private Func<AudioProfile>? _gamingAudioProfile;

        /// <summary>
        /// The gaming profile is stored as a factory and invoked at each TurnOn, so the profile
        /// current at that moment is applied. TurnOffCore uses the same defaults and levels objects
        /// to restore audio.
        /// </summary>
        public void ConfigureAudio(IAudioDefaults defaults, IAudioLevels levels, Func<AudioProfile>? gamingProfile)
        {
            _audioDefaults = defaults;
            _audioLevels = levels;
            _gamingAudioProfile = gamingProfile;
        }
        /// <summary>
        /// At most one enforcer exists. TurnOn stops any previous one before replacing it,
        /// TurnOffCore stops it and drops it, and Dispose disposes it.
        /// </summary>
        private CageEnforcer? _cageEnforcer;

        /// <summary>
        /// Main constructor, which the other two chain into. The ten required dependencies throw on
        /// null. A missing display control becomes a NullDisplayControl. The RestoreStore is built
        /// here from the app data store and clock, so every engine owns its own store object.
        /// </summary>
        public GameModeEngine(
            IProcessLister processLister,
            IServiceQuery serviceQuery,
            IServiceControl serviceControl,
            IProcessControl processControl,
            IPowerControl powerControl,
            IProcessStarter processStarter,
            IAppDataStore appDataStore,
            IClock clock,
            ILogSink logSink,
            Func<ProtectionPolicy> policyFactory,
            TimeSpan? enforcerInterval = null,
            IDisplayControl? displayControl = null,
            GameGuard? gameGuard = null,
            GameExeIndex? gameExeIndex = null,
            IProcessSnapshot? processSnapshot = null,
            GameWatcher? gameWatcher = null,
            ITimerResolution? timerResolution = null,
            IRegistry? registry = null,
            IPowerSettings? powerSettings = null)
        {
            _processLister = processLister ?? throw new ArgumentNullException(nameof(processLister));
            _serviceQuery = serviceQuery ?? throw new ArgumentNullException(nameof(serviceQuery));
            _serviceControl = serviceControl ?? throw new ArgumentNullException(nameof(serviceControl));
            _processControl = processControl ?? throw new ArgumentNullException(nameof(processControl));
            _powerControl = powerControl ?? throw new ArgumentNullException(nameof(powerControl));
            _processStarter = processStarter ?? throw new ArgumentNullException(nameof(processStarter));
            _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _log = logSink ?? throw new ArgumentNullException(nameof(logSink));
            _policyFactory = policyFactory ?? throw new ArgumentNullException(nameof(policyFactory));
            _enforcerInterval = enforcerInterval;
            _displayControl = displayControl ?? new NullDisplayControl();
            _restoreStore = new RestoreStore(_appDataStore, _clock);
            _gameExeIndex = gameExeIndex;
            _processSnapshot = processSnapshot;
            _gameWatcher = gameWatcher;
            _timerResolution = timerResolution;
            _registry = registry;
            _powerSettings = powerSettings;
            // With no guard and no process snapshot this stores a null behind the null-forgiving
            // operator. TurnOn and TurnOffCore check _gameGuard against null and then fall back to
            // a plain protected-name check.
            _gameGuard = gameGuard ?? (processSnapshot != null
                ? new GameGuard(processSnapshot, gameExeIndex, gameWatcher)
                : null)!;
        }

        /// <summary>
        /// The factory captures one policy instance and returns it on every call. SetGameExeNames
        /// in TurnOn therefore changes that same shared object each time. A null policy becomes an
        /// empty policy with zeros instead.
        /// </summary>
        public GameModeEngine(
            IProcessLister processLister,
            IServiceQuery serviceQuery,
            IServiceControl serviceControl,
            IProcessControl processControl,
            IPowerControl powerControl,
            IProcessStarter processStarter,
            IAppDataStore appDataStore,
            IClock clock,
            ILogSink logSink,
            ProtectionPolicy policy,
            TimeSpan? enforcerInterval = null,
            IDisplayControl? displayControl = null,
            GameGuard? gameGuard = null,
            GameExeIndex? gameExeIndex = null,
            IProcessSnapshot? processSnapshot = null,
            GameWatcher? gameWatcher = null,
            ITimerResolution? timerResolution = null,
            IRegistry? registry = null,
            IPowerSettings? powerSettings = null)
            : this(
                  processLister, serviceQuery, serviceControl, processControl, powerControl,
                  processStarter, appDataStore, clock, logSink,
                  policyFactory: () => policy ?? new ProtectionPolicy(Array.Empty<string>(), 0, 0),
                  enforcerInterval, displayControl, gameGuard, gameExeIndex, processSnapshot,
                  gameWatcher, timerResolution, registry, powerSettings)
        {
        }

        /// <summary>
        /// Without a policy, each call of the factory builds a fresh empty policy, so no state
        /// carries over between TurnOn calls.
        /// </summary>
        public GameModeEngine(
            IProcessLister processLister,
            IServiceQuery serviceQuery,
            IServiceControl serviceControl,
            IProcessControl processControl,
            IPowerControl powerControl,
            IProcessStarter processStarter,
            IAppDataStore appDataStore,
            IClock clock,
            ILogSink logSink,
            TimeSpan? enforcerInterval = null,
            IDisplayControl? displayControl = null,
            GameGuard? gameGuard = null,
            GameExeIndex? gameExeIndex = null,
            IProcessSnapshot? processSnapshot = null,
            GameWatcher? gameWatcher = null,
            ITimerResolution? timerResolution = null,
            IRegistry? registry = null,
            IPowerSettings? powerSettings = null)
            : this(
                  processLister, serviceQuery, serviceControl, processControl, powerControl,
                  processStarter, appDataStore, clock, logSink,
                  policyFactory: () => new ProtectionPolicy(Array.Empty<string>(), 0, 0),
                  enforcerInterval, displayControl, gameGuard, gameExeIndex, processSnapshot,
                  gameWatcher, timerResolution, registry, powerSettings)
        {
        }

        /// <summary>
        /// Blocks until the gate is free, so a TurnOff in progress finishes first. Most step
        /// failures become warnings and the run continues, so the result reports Success true even
        /// when some steps failed. Failures outside the per-step try blocks, such as listing
        /// processes or saving state, leave the method by throwing.
        /// </summary>
        public GameModeResult TurnOn(GameModeConfig config, bool startedByAuto = false)
        {
            _gate.Wait();
            try
            {
                // Checked inside the gate so two TurnOn calls cannot both pass this test and both
                // build a state.
                if (IsActive)
                {
                    return new GameModeResult
                    {
                        Success = false,
                        Message = "Game Mode is already on",
                        Warnings = new List<string> { "Game Mode is already on" }
                    };
                }

                var warnings = new List<string>();
                var state = new RestoreState
                {
                    CreatedUtc = _clock.UtcNow,
                    Stage = "Starting",
                    StartedByAuto = startedByAuto
                };
                // A policy is built per TurnOn and given the current game exe names from the index
                // before any process is listed, so the listing predicate sees them.
                var policy = _policyFactory();
                if (_gameExeIndex != null)
                {
                    policy.SetGameExeNames(_gameExeIndex.ExeNames);
                }
                // With a guard, the guard's predicate decides which processes may be opened, and
                // no extra pids are passed to it. Without one, a process may be opened unless its
                // name is protected by the policy.
                Func<string, int, bool>? canOpen = _gameGuard != null
                    ? _gameGuard.CreateCanOpenPredicate(policy, Array.Empty<int>())
                    : (name, _) => !policy.IsProtectedName(name);
                // Processes are listed once. The close, freeze and cage steps all work from this
                // one snapshot, so a process started later in this run is not touched by those
                // steps.
                IReadOnlyList<RunningProcess> runningProcesses = _processLister.List(
                    canOpen: canOpen,
                    neverOpen: policy.PidsNeverToOpen);
                // Runs before ServiceStep stops anything, so processes that belong to the selected
                // services are still running and can be matched. CloseStep receives these paths.
                HashSet<string> serviceProcessPaths = ComputeServiceProcessPaths(config.Selections?.Services, runningProcesses);
                // Saved before the first change with Stage "Starting". If the process dies
                // mid-sequence, CheckForLeftover finds a record of what had been changed so far.
                _restoreStore.Save(state);

                try
                {
                    // Null selections give an empty list, and blank names are dropped, so
                    // ServiceStep never sees an empty service name.
                    var serviceNames = config.Selections?.Services?
                        .Select(s => s.Name)
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .ToList() ?? [];
                    ServiceStep.Stop(serviceNames, _serviceQuery, _serviceControl, state, _log, () => _restoreStore.Save(state));
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to stop services: {ex.Message}");
                    warnings.Add($"Failed to stop services: {ex.Message}");
                }
                // Saved after each step even when it threw, so changes the step recorded through
                // its callback before failing stay on disk.
                _restoreStore.Save(state);
                try
                {
                    var closePlan = config.Selections?.CloseApps ?? [];
                    CloseStep.Close(
                        closePlan,
                        runningProcesses, policy, _processControl, serviceProcessPaths, state, _log,
                        TimeSpan.FromMilliseconds(Math.Clamp(config.CloseDelayMs, 0, 5000)),
                        saveOnChange: () => _restoreStore.Save(state));
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to close applications: {ex.Message}");
                    warnings.Add($"Failed to close applications: {ex.Message}");
                }
                _restoreStore.Save(state);

                try
                {
                    var freezePlan = config.Selections?.FreezeApps ?? [];
                    FreezeStep.Freeze(freezePlan, runningProcesses, policy, _processControl, state, _log, persist: () => _restoreStore.Save(state));
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to freeze applications: {ex.Message}");
                    warnings.Add($"Failed to freeze applications: {ex.Message}");
                }
                _restoreStore.Save(state);

                // The cage step runs only when caging is enabled and the mask is nonzero. A mask
                // of 0 skips the step and its save entirely.
                if (config.CageEnabled && config.CageMask != 0)
                {
                    try
                    {
                        var cagePlan = config.Selections?.CageApps ?? [];
                        CageStep.Apply(
                            cagePlan,
                            runningProcesses, policy, _processControl, config.CageMask, state, _log,
                            checkPid: false,
                            saveOnChange: _ => _restoreStore.Save(state));
                    }
                    catch (Exception ex)
                    {
                        _log.Log("Error", $"Failed to cage applications: {ex.Message}");
                        warnings.Add($"Failed to cage applications: {ex.Message}");
                    }
                    _restoreStore.Save(state);
                }

                try
                {
                    // The request id is copied into the field so IsTimerHeld and ReleaseTimer can
                    // see it. This step has no save of its own; the save after the Windows Game
                    // Mode step writes state.Timer.
                    TimerStep.Apply(config, _timerResolution, state, _log);
                    if (state.Timer != null)
                    {
                        _heldTimerRequest = state.Timer.Requested;
                    }
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to set timer resolution: {ex.Message}");
                    warnings.Add($"Failed to set timer resolution: {ex.Message}");
                }

                try
                {
                    WindowsGameModeStep.Apply(config, _registry, state, _log, () => _restoreStore.Save(state));
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to turn off Windows Game Mode: {ex.Message}");
                    warnings.Add($"Failed to turn off Windows Game Mode: {ex.Message}");
                }
                _restoreStore.Save(state);

                try
                {
                    // When no profile factory was configured, null is passed and AudioStep decides
                    // what that means. This step and the two power steps are saved together after
                    // the processor power step.
                    AudioStep.Apply(_gamingAudioProfile?.Invoke(), _audioDefaults, _audioLevels, state, _log, () => _restoreStore.Save(state));
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to apply the gaming audio profile: {ex.Message}");
                    warnings.Add($"Failed to apply the gaming audio profile: {ex.Message}");
                }

                try
                {
                    PowerStep.Apply(config, _powerControl, state, _log, () => _restoreStore.Save(state));
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to apply power tweaks: {ex.Message}");
                    warnings.Add($"Failed to apply power tweaks: {ex.Message}");
                }

                try
                {
                    ProcessorPowerStep.Apply(config, _powerSettings, state, _log, () => _restoreStore.Save(state));
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to apply processor power settings: {ex.Message}");
                    warnings.Add($"Failed to apply processor power settings: {ex.Message}");
                }
                _restoreStore.Save(state);

                try
                {
                    DisplayStep.Apply(config.DisplayProfile, _displayControl, state, _log, persist: () => _restoreStore.Save(state));
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to apply display configuration: {ex.Message}");
                    warnings.Add($"Failed to apply display configuration: {ex.Message}");
                }
                _restoreStore.Save(state);

                // "Active" is written only after every step has been attempted, so a stored
                // "Starting" stage means the sequence never reached this point.
                state.Stage = "Active";
                _restoreStore.Save(state);

                // The previous enforcer is stopped first so two never run together. The new one
                // gets the live state object and the store, so it works on the same record that
                // TurnOff restores from.
                _cageEnforcer?.Stop();
                _cageEnforcer = new CageEnforcer(
                    config,
                    _processLister,
                    policy,
                    _processControl,
                    state,
                    _restoreStore,
                    _log,
                    _enforcerInterval,
                    _gameGuard,
                    _gameExeIndex,
                    _processSnapshot,
                    _gameWatcher);
                _cageEnforcer.Start();

                // Shortcuts open last, after the enforcer starts. A failure here is only logged as
                // a Warn and is not added to the result's warnings.
                if (config.ShortcutsToOpen != null)
                {
                    foreach (var shortcut in config.ShortcutsToOpen)
                    {
                        if (string.IsNullOrWhiteSpace(shortcut)) continue;
                        try
                        {
                            _log.Log("Info", $"Opening shortcut: {shortcut}");
                            _processStarter.Start(shortcut);
                        }
                        catch (Exception ex)
                        {
                            _log.Log("Warn", $"Failed to open shortcut {shortcut}: {ex.Message}");
                        }
                    }
                }

                // The counts come from what the steps recorded in the state, not from what was
                // requested in the config.
                return new GameModeResult
                {
                    Success = true,
                    Message = "Game Mode is active",
                    Warnings = warnings,
                    ServicesStopped = state.StoppedServices.Count,
                    Closed = state.ClosedApps.Count,
                    Frozen = state.FrozenProcesses.Count,
                    Caged = state.CagedProcesses.Count,
                    Displays = state.DisplayModes.Count
                };
            }
            finally
            {
                _gate.Release();
            }
        }

        public GameModeResult TurnOff() => TurnOffCore(skipReopen: false);

        /// <summary>
        /// The uninstall path skips reopening closed apps but still treats reopening as done, so
        /// the closed-app records are not kept as failures.
        /// </summary>
        public GameModeResult TurnOffForUninstall() => TurnOffCore(skipReopen: true);

        /// <summary>
        /// The enforcer is stopped before the state is loaded so it cannot work on processes while
        /// they are being restored. Failures of the display, processor power, power, cage, freeze,
        /// service and reopen steps are collected. Any one of them keeps the state on disk instead
        /// of deleting it.
        /// </summary>
        private GameModeResult TurnOffCore(bool skipReopen)
        {
            _gate.Wait();
            try
            {
                _cageEnforcer?.Stop();
                _cageEnforcer = null;

                var state = _restoreStore.Load();
                // Called right after Load, so a corrupt notice produced by that load is logged as
                // an Error. A null state returns success with nothing to undo.
                LogCorruptNotice();
                if (state == null)
                {
                    return new GameModeResult { Success = true, Message = "Game Mode is not on" };
                }

                // A pending lab flip is reverted first, for the whole profile, so the regular
                // restores below start from the profile's own values. A failure is only a warning,
                // and the flip is cleared in memory either way so it is not saved again.
                if (state.LabFlip != null)
                {
                    try
                    {
                        BeldaLin.Core.Lab.LabFlipOps.Revert(
                            state, _timerResolution, _registry, _powerSettings, _log,
                            () => _restoreStore.Save(state), entireProfile: true);
                    }
                    catch (Exception ex)
                    {
                        _log.Log("Warn", $"Lab A/B: could not put the tested setting back before restore: {ex.Message}");
                    }
                    state.LabFlip = null;
                }

                // These lists and flags record which restores failed. They are used after the
                // restores run to prune the state on the failure path.
                List<string> failures = new();
                List<string> displayFailedDevices = new();
                List<int> resumeFailedPids = new();
                List<int> cageFailedPids = new();
                List<string> serviceFailedNames = new();
                bool displayRestored = false;
                bool powerRestored = false;
                bool cageRestored = false;
                bool reopenDone = false;

                // Timer and Windows Game Mode restore errors are only logged and do not enter
                // failures, so they never block deletion of the state. The held request is cleared
                // only when Restore did not throw.
                try { TimerStep.Restore(state, _timerResolution, _log); _heldTimerRequest = 0; }
                catch (Exception ex) { _log.Log("Error", $"Failed to restore timer resolution: {ex.Message}"); }

                try { WindowsGameModeStep.Restore(state, _registry, _log); }
                catch (Exception ex) { _log.Log("Error", $"Failed to restore Windows Game Mode: {ex.Message}"); }

                try
                {
                    // Restore returns the names of devices it could not restore, and an empty list
                    // counts as fully restored. A thrown exception leaves displayRestored false
                    // and records a different message, which the pruning below tells apart by its
                    // prefix.
                    displayFailedDevices = DisplayStep.Restore(state, _displayControl, _log);
                    displayRestored = displayFailedDevices.Count == 0;
                    if (displayFailedDevices.Count > 0)
                    {
                        string message = $"Failed to restore {displayFailedDevices.Count} display(s): {string.Join(", ", displayFailedDevices)}";
                        _log.Log("Warn", message);
                        failures.Add(message);
                    }
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to restore displays: {ex.Message}");
                    failures.Add($"Display restore failed: {ex.Message}");
                }

                try
                {
                    int processorPowerFailed = ProcessorPowerStep.Restore(state, _powerSettings, _log);
                    if (processorPowerFailed > 0)
                        failures.Add($"Processor power restore failed for {processorPowerFailed} setting(s)");
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to restore processor power settings: {ex.Message}");
                    failures.Add($"Processor power restore failed: {ex.Message}");
                }
                // powerRestored is set only when Restore returns without throwing; it decides
                // whether power values are dropped from a saved incomplete state.
                try { PowerStep.Restore(state, _powerControl, _log); powerRestored = true; }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to restore power settings: {ex.Message}");
                    failures.Add($"Power restore failed: {ex.Message}");
                }

                // Audio errors are only logged, and state.Audio is cleared regardless, so a failed
                // audio restore is not retried on a later TurnOff.
                try { AudioStep.Restore(state, _audioDefaults, _audioLevels, _log); }
                catch (Exception ex) { _log.Log("Error", $"Failed to restore audio: {ex.Message}"); }
                state.Audio = null;

                try
                {
                    // Returns the pids whose cage could not be undone, and an empty list means all
                    // of them were restored.
                    var failed = CageStep.Restore(state, _processControl, _log);
                    cageFailedPids = failed;
                    cageRestored = failed.Count == 0;
                    if (failed.Count > 0)
                    {
                        string message = $"Failed to restore {failed.Count} caged process(es): {string.Join(", ", failed)}";
                        _log.Log("Warn", message);
                        failures.Add(message);
                    }
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to restore caged processes: {ex.Message}");
                    failures.Add($"Cage restore failed: {ex.Message}");
                }

                try
                {
                    var failed = FreezeStep.Restore(state, _processControl, _log);
                    resumeFailedPids = failed;
                    if (failed.Count > 0)
                    {
                        string message = $"Failed to resume {failed.Count} frozen process(es): {string.Join(", ", failed)}";
                        _log.Log("Warn", message);
                        failures.Add(message);
                    }
                }
                catch (Exception ex)
                {
                    _log.Log("Error", $"Failed to resume frozen processes: {ex.Message}");
                    failures.Add($"Freeze restore failed: {ex.Message}");
                }

                try
                {
                    serviceFailedNames = ServiceStep.Restore(state, _serviceControl, _log);
                    if (serviceFailedNames.Count > 0)
                        failures.Add($"Failed to start {serviceFailedNames.Count} service(s): {string.Join(", ", serviceFailedNames)}");
                }
                catch (Exception ex) { _log.Log("Error", $"Failed to restore services: {ex.Message}"); failures.Add($"Service restore failed: {ex.Message}"); }

                try
                {
                    if (skipReopen)
                    {
                        _log.Log("Info", "Apps were not reopened (uninstall); open them yourself.");
                        reopenDone = true;
                    }
                    else
                    {
                        // The listing is passed as a factory so it runs only when Reopen asks for
                        // it. A fresh policy is built with the same guard-or-name rule TurnOn
                        // used. A false result means listing failed and nothing was reopened.
                        reopenDone = CloseStep.Reopen(state, _processStarter, _log, () =>
                        {
                            var reopenPolicy = _policyFactory();
                            if (_gameExeIndex != null)
                            {
                                reopenPolicy.SetGameExeNames(_gameExeIndex.ExeNames);
                            }
                            Func<string, int, bool>? canOpen = _gameGuard != null
                                ? _gameGuard.CreateCanOpenPredicate(reopenPolicy, Array.Empty<int>())
                                : (name, _) => !reopenPolicy.IsProtectedName(name);
                            return _processLister.List(canOpen, reopenPolicy.PidsNeverToOpen);
                        });
                    }
                    if (!reopenDone) failures.Add("Reopen apps failed: could not list the running apps, nothing was reopened");
                }
                catch (Exception ex) { _log.Log("Error", $"Failed to reopen apps: {ex.Message}"); failures.Add($"Reopen apps failed: {ex.Message}"); }

                // Only a run with no counted failures deletes the stored state. The counts still
                // describe what the state held, which is what was undone.
                if (failures.Count == 0)
                {
                    _restoreStore.Delete();
                    return new GameModeResult
                    {
                        Success = true,
                        Message = "Game Mode turned off successfully",
                        ServicesStopped = state.StoppedServices.Count,
                        Closed = state.ClosedApps.Count,
                        Frozen = state.FrozenProcesses.Count,
                        Caged = state.CagedProcesses.Count,
                        Displays = state.DisplayModes.Count
                    };
                }

                // From here the saved state is cut down to what still needs undoing, so the next
                // TurnOff retries only that.
                state.Stage = "RestoreIncomplete";
                // If the display step threw, every display entry is kept because it is unknown
                // which ones worked. Otherwise only the failed devices stay; for example, with
                // entries for A and B where only B failed, just B's entry remains.
                if (displayRestored)
                {
                    state.DisplayModes.Clear();
                }
                else if (!failures.Any(m => m.StartsWith("Display restore failed", StringComparison.Ordinal)))
                {
                    state.DisplayModes.RemoveAll(d =>
                        !displayFailedDevices.Contains(d.DeviceName, StringComparer.OrdinalIgnoreCase));
                }
                // If PowerStep.Restore threw, the power values and the active plan GUID stay so a
                // later TurnOff can retry them.
                if (powerRestored)
                {
                    state.PowerValues.Clear();
                    state.ActivePlanGuid = null;
                }
                // Uses the same rule as displays: clear everything on success, keep only the
                // failed pids when the step returned, and keep everything when it threw.
                if (cageRestored)
                {
                    state.CagedProcesses.Clear();
                }
                else if (!failures.Any(m => m.StartsWith("Cage restore failed", StringComparison.Ordinal)))
                {
                    state.CagedProcesses.RemoveAll(cp => !cageFailedPids.Contains(cp.Pid));
                }
                // There is no success flag for freeze: when the step returned, only the pids that
                // failed to resume stay, which is none when all resumed. When it threw, everything
                // is kept.
                if (!failures.Any(m => m.StartsWith("Freeze restore failed", StringComparison.Ordinal)))
                {
                    state.FrozenProcesses.RemoveAll(f => !resumeFailedPids.Contains(f.Pid));
                }
                // Service names are matched case-insensitively here, so a failed "Foo" keeps a
                // record stored as "foo".
                if (!failures.Any(m => m.StartsWith("Service restore failed", StringComparison.Ordinal)))
                {
                    state.StoppedServices.RemoveAll(sv => !serviceFailedNames.Contains(sv.Name, StringComparer.OrdinalIgnoreCase));
                }
                // Closed-app records are dropped only when reopening finished or was skipped for
                // uninstall.
                if (reopenDone)
                {
                    state.ClosedApps.Clear();
                }
                // A failed save is only logged; the result below still reports the incomplete
                // restore, but the store may still hold the previous, fuller state.
                try { _restoreStore.Save(state); }
                catch (Exception ex) { _log.Log("Error", $"Failed to save incomplete restore state: {ex.Message}"); }

                // Failures and Warnings are the same list object.
                return new GameModeResult
                {
                    Success = false,
                    Message = $"Game Mode restore incomplete: {failures.Count} failure(s)",
                    Failures = failures,
                    Warnings = failures,
                    ServicesStopped = state.StoppedServices.Count,
                    Closed = state.ClosedApps.Count,
                    Frozen = state.FrozenProcesses.Count,
                    Caged = state.CagedProcesses.Count,
                    Displays = state.DisplayModes.Count
                };
            }
            finally
            {
                _gate.Release();
            }
        }

        private void LogCorruptNotice()
        {
            string? notice = _restoreStore.TakeCorruptNotice();
            if (notice != null)
            {
                _log.Log("Error", notice);
            }
        }

        /// <summary>
        /// Returns null when no state is stored or it cannot be loaded; otherwise it repairs what
        /// must not wait for TurnOff and describes the leftover. Only the lab flip revert goes
        /// through the gate, by the non-blocking TryMutateActiveState.
        /// </summary>
        public RecoveryInfo? CheckForLeftover()
        {
            if (!_restoreStore.Exists()) return null;
            var state = _restoreStore.Load();
            LogCorruptNotice();
            if (state == null) return null;

            if (state.FrozenProcesses.Count > 0)
            {
                // Works on the stored state, not on this copy, so the state is reloaded
                // afterwards. If the reload yields null, the earlier copy is kept so the counts
                // below can still be given.
                var failedPids = EmergencyResumeFrozen();
                if (failedPids.Count > 0)
                {
                    _log.Log("Warn", $"Startup: {failedPids.Count} frozen app(s) could not be resumed yet.");
                }
                state = _restoreStore.Load() ?? state;
            }
            if (state.LabFlip != null)
            {
                // If the gate is busy the revert is skipped without a message, because
                // TryMutateActiveState returns false and its result is not checked. The persist
                // callback lets LabFlipOps save the state mid-revert.
                TryMutateActiveState((s, persist) =>
                {
                    try
                    {
                        BeldaLin.Core.Lab.LabFlipOps.Revert(
                            s, _timerResolution, _registry, _powerSettings, _log, persist, entireProfile: true);
                    }
                    catch (Exception ex)
                    {
                        _log.Log("Warn", $"Lab A/B: could not put the tested setting back after restart: {ex.Message}");
                    }
                    return true;
                });
                state = _restoreStore.Load() ?? state;
            }
            // Re-arms only when this process holds no request, which is the case after a restart
            // because the field starts at 0. A held request means the timer is already in place.
            if (state.Timer != null && _heldTimerRequest == 0)
            {
                try
                {
                    if (TimerStep.Rearm(state, _timerResolution, _log))
                    {
                        _heldTimerRequest = state.Timer.Requested;
                    }
                }
                catch (Exception ex)
                {
                    _log.Log("Warn", $"Could not re-arm timer resolution: {ex.Message}");
                }
            }
            // Counts come from the state after the repairs above, so frozen processes that were
            // resumed may no longer be counted.
            return new RecoveryInfo
            {
                CreatedUtc = state.CreatedUtc,
                Stage = state.Stage,
                ServicesStopped = state.StoppedServices.Count,
                Closed = state.ClosedApps.Count,
                Frozen = state.FrozenProcesses.Count,
                Caged = state.CagedProcesses.Count,
                Displays = state.DisplayModes.Count
            };
        }

        public bool IsTimerHeld => _heldTimerRequest != 0;

        public string? CurrentTimerText
        {
            get
            {
                // Reads the live resolution each time. It gives null both when no timer resolution
                // service is configured and when the query throws.
                try { return _timerResolution != null ? TimerStep.Ms(_timerResolution.Query().Current) : null; }
                catch { return null; }
            }
        }

        /// <summary>
        /// Releases the held request without touching the stored state, so state.Timer remains and
        /// CheckForLeftover can re-arm it on the next start. When the release throws, the id is
        /// kept and a later call can try again.
        /// </summary>
        public void ReleaseTimer()
        {
            var req = _heldTimerRequest;
            if (req == 0 || _timerResolution == null)
            {
                return;
            }
            try
            {
                _timerResolution.Release(req);
                _heldTimerRequest = 0;
            }
            catch (Exception ex)
            {
                _log.Log("Warn", $"Could not release timer resolution on exit: {ex.Message}");
            }
        }

        public List<int> EmergencyResumeFrozen()
        {
            // Resumes directly from the stored state without taking the gate. The returned list
            // holds the pids that could not be resumed, as CheckForLeftover uses it.
            return StartupResume.ResumeFrozen(_restoreStore, _processControl, _log);
        }

        /// <summary>
        /// Both wrappers run the blocking methods on the thread pool, so the caller is not blocked
        /// while waiting for the gate or running the steps.
        /// </summary>
        public Task<GameModeResult> TurnOnAsync(GameModeConfig config, bool startedByAuto = false) => Task.Run(() => TurnOn(config, startedByAuto));

        public Task<GameModeResult> TurnOffAsync() => Task.Run(() => TurnOff());

        /// <summary>
        /// Collects executable paths of the selected services from two sources: the registry
        /// ImagePath of each selected name, and running processes whose name matches a selected
        /// service name. For example, a selected service "Foo" matches a running "Foo.exe" because
        /// of the trimmed ".exe". All comparisons ignore case.
        /// </summary>
        private static HashSet<string> ComputeServiceProcessPaths(
            IReadOnlyList<ServiceSelection>? serviceSelections,
            IReadOnlyList<RunningProcess> running)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no selected services the set is empty, so no process is treated as belonging to
            // a service.
            if (serviceSelections == null || serviceSelections.Count == 0)
            {
                return paths;
            }

            var selectedNames = new HashSet<string>(
                serviceSelections.Select(s => s.Name).Where(n => !string.IsNullOrWhiteSpace(n)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var name in selectedNames)
            {
                var p = TryGetServiceImagePathFromRegistry(name);
                if (!string.IsNullOrWhiteSpace(p))
                {
                    paths.Add(p!);
                }
            }

            foreach (var p in running)
            {
                if (string.IsNullOrWhiteSpace(p.Path)) continue;
                var nameNoExt = p.Name;
                if (nameNoExt.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    nameNoExt = nameNoExt.Substring(0, nameNoExt.Length - 4);
                }

                if (selectedNames.Contains(p.Name) || selectedNames.Contains(nameNoExt))
                {
                    paths.Add(p.Path);
                }
            }

            return paths;
        }

        /// <summary>
        /// Returns null off Windows, when the key or value is missing, or when anything throws.
        /// Environment variables are expanded first. A quoted path yields the text between the
        /// first two quotes; otherwise the text is cut at the first space. For example,
        /// "C:\Windows\system32\svchost.exe -k netsvcs" gives the path before " -k".
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static string? TryGetServiceImagePathFromRegistry(string serviceName)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\" + serviceName);
                    var raw = key?.GetValue("ImagePath") as string;
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        raw = Environment.ExpandEnvironmentVariables(raw).Trim();
                        if (raw.StartsWith('\"'))
                        {
                            int end = raw.IndexOf('\"', 1);
                            // end > 1 requires at least one character inside the quotes; a value
                            // that starts with two quotes falls through to the split at the first
                            // space.
                            if (end > 1)
                            {
                                return raw.Substring(1, end - 1);
                            }
                        }
                        int sp = raw.IndexOf(' ');
                        if (sp > 0) return raw.Substring(0, sp);
                        return raw;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Disposes the enforcer and the gate but does not turn game mode off, so any stored state
        /// stays on disk for CheckForLeftover on the next start.
        /// </summary>
        public void Dispose()
        {
            _cageEnforcer?.Dispose();
            _gate.Dispose();
        }

    }
}
