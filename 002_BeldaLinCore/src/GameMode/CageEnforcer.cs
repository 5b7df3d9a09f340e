using System;
using System.Collections.Generic;
using System.Linq;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.GameMode
{
    /// <summary>
    /// Game Mode's process cage: shrink the cage's chosen apps to the CageMask cores while Game Mode
    /// is on. Execution only, no UI, no Windows types.
    ///
    /// <see cref="Tick"/> runs one pass: it lists the processes <see cref="IProcessLister"/> returns and,
    /// via <see cref="CageStep.Apply"/>, caps the cage's apps, records each cap in the <see cref="RestoreState"/>
    /// it's handed, and writes that record onto the <see cref="RestoreStore"/>. <see cref="Start"/> runs
    /// the same pass on its own timer; <see cref="Stop"/> ends it.
    ///
    /// A process the <see cref="GameGuard"/> (or, without one, the <see cref="ProtectionPolicy"/>)
    /// says not to open is never touched.
    /// </summary>
    public class CageEnforcer : IDisposable
    {
        private readonly IReadOnlyList<CageAppSelection> _cageApps;
        private readonly IProcessLister _processLister;
        private readonly ProtectionPolicy _policy;
        private readonly IProcessControl _processControl;
        private readonly ulong _cageMask;
        private readonly RestoreState _state;
        private readonly RestoreStore _restoreStore;
        private readonly ILogSink _log;
        private readonly TimeSpan _interval;
        private readonly GameGuard _gameGuard;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Tick checks only this flag. A public Tick before the first Start runs, because the flag
        /// starts false even though _stopped is true.
        /// </summary>
        private bool _stopRequested;
        private readonly object _tickLock = new object();
        private bool _stopped = true;

        /// <param name="cageApps">Only these are capped, so they should be the cage's effective apps.</param>
        /// <remarks>
        /// Without a gameGuard, one is built from processSnapshot, gameExeIndex and gameWatcher when a
        /// snapshot is given; otherwise only the protection policy's names are skipped.
        /// </remarks>
        public CageEnforcer(
            IReadOnlyList<CageAppSelection> cageApps,
            IProcessLister processLister,
            ProtectionPolicy policy,
            IProcessControl processControl,
            ulong cageMask,
            RestoreState state,
            RestoreStore restoreStore,
            ILogSink log,
            TimeSpan? interval = null,
            GameGuard gameGuard = null,
            GameExeIndex gameExeIndex = null,
            IProcessSnapshot processSnapshot = null,
            GameWatcher gameWatcher = null)
        {
            _cageApps = cageApps ?? throw new ArgumentNullException(nameof(cageApps));
            _processLister = processLister ?? throw new ArgumentNullException(nameof(processLister));
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
            _processControl = processControl ?? throw new ArgumentNullException(nameof(processControl));
            _cageMask = cageMask;
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _restoreStore = restoreStore ?? throw new ArgumentNullException(nameof(restoreStore));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _interval = interval ?? TimeSpan.FromSeconds(5);
            _gameGuard = gameGuard
                         ?? (processSnapshot != null
                            ? new GameGuard(processSnapshot, gameExeIndex, gameWatcher)
                            : null);
        }

        /// <remarks>Takes the cage apps and mask from the config; with caging off the mask is 0 and nothing is caged.</remarks>
        public CageEnforcer(GameModeConfig config, IProcessLister processLister, ProtectionPolicy policy, IProcessControl processControl, RestoreState state, RestoreStore restoreStore, ILogSink log, TimeSpan? interval = null, GameGuard gameGuard = null, GameExeIndex gameExeIndex = null, IProcessSnapshot processSnapshot = null, GameWatcher gameWatcher = null)
            : this((config ?? throw new ArgumentNullException(nameof(config))).Selections.CageApps, processLister, policy, processControl, config.CageEnabled ? config.CageMask : 0, state, restoreStore, log, interval, gameGuard, gameExeIndex, processSnapshot, gameWatcher)
        { }

        public void Start()
        {
            // Stop runs first, so a second Start replaces the timer instead of leaking one.
            Stop();
            lock (_tickLock)
            {
                _stopped = false;
                _stopRequested = false;
            }
            // The first pass comes one interval after Start, not immediately.
            _timer = new System.Threading.Timer(_ => TimerTick(), null, _interval, _interval);
        }

        public void Stop()
        {
            // Disposing the timer does not wait for a callback that is already running. The
            // _stopped flag under the lock stops any pass that starts after this.
            _timer?.Dispose();
            _timer = null;
            lock (_tickLock)
            {
                _stopped = true;
                _stopRequested = true;
            }
        }

        void TimerTick()
        {
            // The caller's tick uses the same lock; one that's running makes the next timer tick a no-op.
            if (!System.Threading.Monitor.TryEnter(_tickLock)) return;
            try
            {
                // The flag is checked under the lock, so a timer callback that lands after Stop
                // does nothing.
                if (!_stopped) RunTick();
            }
            finally { System.Threading.Monitor.Exit(_tickLock); }
        }

        /// <summary>One cage pass now; skipped once stopped.</summary>
        public void Tick()
        {
            lock (_tickLock)
            {
                if (_stopRequested) return;
                RunTick();
            }
        }

        void RunTick()
        {
            try
            {
                Func<string, int, bool> canOpen;
                if (_gameGuard != null)
                {
                    // Every pass builds a fresh predicate, so it reflects the game processes
                    // running at that moment.
                    canOpen = _gameGuard.CreateCanOpenPredicate(_policy, Array.Empty<int>());
                }
                else
                {
                    canOpen = (name, pid) => !_policy.IsProtectedName(name);
                }

                // PIDs the policy marks as never to open are passed to the lister along with the
                // name predicate.
                var list = _processLister.List(canOpen, _policy.PidsNeverToOpen);

                CageStep.Apply(
                    _cageApps, list, _policy, _processControl, _cageMask, _state, _log, false,
                    PersistRecord);
            }
            catch (Exception ex)
            {
                // A failed pass is logged and swallowed, so the timer keeps running and the next
                // tick tries again.
                _log.Log("Error", $"Cage enforcer tick failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds the caged process to the disk's record so a crashed run can still restore it. If the
        /// store refuses the write, the record is dropped from the state and this throws.
        /// </summary>
        void PersistRecord(CagedProcessState record)
        {
            bool wrote = _restoreStore.Update(disk =>
            {
                // A record that is already on disk, matched by PID and start time, makes the
                // update return false. That path then drops the record from the state and throws,
                // the same as a refused write.
                if (disk.CagedProcesses.Any(cp => cp.Pid == record.Pid && cp.StartTimeUtc == record.StartTimeUtc))
                    return false;
                disk.CagedProcesses.Add(record);
                return true;
            });
            if (!wrote)
            {
                // The in-memory state is kept in line with disk, so a restore never relies on a
                // record that was not saved.
                _state.CagedProcesses.Remove(record);
                throw new InvalidOperationException("Game Mode is no longer on; not caging new processes.");
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
