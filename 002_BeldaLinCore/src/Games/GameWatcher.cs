using System;
using System.Collections.Generic;
using System.Linq;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Games
{
    /// <summary>
    /// Polls the process list for known game executables using GameExeIndex.
    /// Pure core: no WMI, no timer ownership. The caller invokes Poll() on its own tick.
    /// </summary>
    public class GameWatcher
    {
        /// <summary>
        /// The process source is injected, so every poll reads one snapshot and the watcher itself
        /// never enumerates the system.
        /// </summary>
        private readonly IProcessSnapshot _snapshot;
        private readonly GameExeIndex _gameIndex;
        private readonly IClock _clock;
        private readonly TimeSpan _gracePeriod;

        /// <summary>True while a game is considered running (within grace period).</summary>
        public bool IsGameRunning { get; private set; }

        /// <summary>The exe name of the currently running game, or null.</summary>
        public string CurrentGameExe { get; private set; }

        /// <summary>
        /// This single empty set is shared as the "no game" value. Readers compare against it or
        /// enumerate it, so it is never mutated.
        /// </summary>
        static readonly IReadOnlySet<int> NoPids = new HashSet<int>();

        /// <summary>Initialized once with the empty set so readers never null-deref before the first game and the reference is never swapped to null cross-thread.</summary>
        public IReadOnlySet<int> CurrentGamePids => _currentGamePids;
        private volatile IReadOnlySet<int> _currentGamePids = NoPids;

        /// <summary>When the last game process was seen (UTC).</summary>
        private DateTime? _lastSeenUtc;

        /// <summary>When a game process was last seen (UTC); kept through GameStopped, so its handlers know when the game ended.</summary>
        public DateTime? LastSeenUtc { get; private set; }

        /// <summary>
        /// Previous-tick candidate game exe names. A game only becomes IsGameRunning once the
        /// SAME candidate set is seen on two consecutive ticks (2-tick debounce), so a one-poll
        /// flicker — a shortcut launcher, a transient window, anticheat — doesn't false-start.
        /// Cleared once IsGameRunning is true; rebuilt from scratch on any tick with no candidates.
        /// </summary>
        private HashSet<string> _previousCandidateExes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Default 60s: a transient game exit (loading screen, menu, alt-tab, launcher gap) is absorbed
        /// rather than triggering an off/on flap. Pure core: grace is a constructor param (like clock) — no config reads in here.
        /// </summary>
        public GameWatcher(
            IProcessSnapshot snapshot,
            GameExeIndex gameIndex,
            IClock clock,
            TimeSpan? gracePeriod = null)
        {
            _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            _gameIndex = gameIndex ?? throw new ArgumentNullException(nameof(gameIndex));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // A null grace period means the 60 second default. A zero grace period makes the stop
            // fire on the first poll that sees no game.
            _gracePeriod = gracePeriod ?? TimeSpan.FromSeconds(60);
        }

        /// <summary>Non-blocking; reads process list and updates state.</summary>
        public void Poll()
        {
            var allProcesses = _snapshot.Snapshot();

            // Find all game processes
            var gameProcesses = new List<ProcSnap>();
            foreach (var proc in allProcesses)
            {
                if (_gameIndex.Contains(proc.ExeName))
                {
                    gameProcesses.Add(proc);
                }
            }

            if (gameProcesses.Count > 0)
            {
                LastSeenUtc = _lastSeenUtc = _clock.UtcNow;
                // A fresh set is built and the reference is swapped in one write. A reader on
                // another thread sees either the old set or the new one, never one that is
                // half-filled.
                _currentGamePids = gameProcesses.Select(p => p.Pid).ToHashSet();

                if (!IsGameRunning)
                {
                    // 2-tick debounce: require the same game exe(s) on two consecutive ticks
                    // before committing to IsGameRunning (one-poll flickers shouldn't start Game Mode).
                    var currentExes = gameProcesses.Select(p => p.ExeName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // On the first tick the previous set is empty, so Overlaps is false. The start
                    // therefore fires no earlier than the second consecutive tick. Sharing just
                    // one exe between the two ticks is enough; the sets need not be equal.
                    var hasOverlap = currentExes.Overlaps(_previousCandidateExes);
                    _previousCandidateExes = currentExes;

                    if (hasOverlap)
                    {
                        // Same exe(s) on two consecutive polls — commit to running
                        IsGameRunning = true;
                        // The candidate set is not needed while running. It is emptied so that a
                        // later restart begins its debounce from nothing.
                        _previousCandidateExes.Clear();
                        // With several game processes, the first one in snapshot order is
                        // reported. CurrentGameExe stays that exe until the stop, even if other
                        // games come and go.
                        var firstGame = gameProcesses[0];
                        CurrentGameExe = firstGame.ExeName;
                        GameStarted?.Invoke(firstGame.ExeName, firstGame.Pid);
                    }
                }
                else
                {
                    // Already running - clear candidates to avoid stale state
                    _previousCandidateExes.Clear();
                }
            }
            else
            {
                // No game candidates — the debounce starts over.
                _previousCandidateExes.Clear();

                // While a game is running, the PIDs from the last sighting stay published through
                // the grace period, so the caging code still recognises the game.
                if (!IsGameRunning)
                {
                    _currentGamePids = NoPids;
                }

                if (IsGameRunning)
                {
                    // With no recorded sighting, the elapsed time counts as infinite, so the grace
                    // period is treated as already over and the stop happens now.
                    var elapsed = _lastSeenUtc.HasValue
                        ? _clock.UtcNow - _lastSeenUtc.Value
                        : TimeSpan.MaxValue;

                    // Example: last seen at 10:00:00 with a 60 second grace. A poll at 10:00:59
                    // keeps running; a poll at 10:01:00 stops.
                    if (elapsed >= _gracePeriod)
                    {
                        // Grace expired, game is gone
                        IsGameRunning = false;
                        CurrentGameExe = null;
                        _currentGamePids = NoPids;
                        _lastSeenUtc = null;
                        // State is reset before the event is raised, so a handler that reads
                        // IsGameRunning already sees false.
                        GameStopped?.Invoke();
                    }
                }
            }
        }

        public event Action<string, int> GameStarted;
        public event Action GameStopped;
    }
}
