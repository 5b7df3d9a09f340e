using System;

namespace BeldaLin.Core.GameMode
{
    /// <summary>A debounced write, cancellable.</summary>
    public interface IDebounceTimer
    {
        /// <summary>Fires once, after the interval. Restart before that restarts the interval.</summary>
        event Action Elapsed;

        /// <summary>Stop and start again: the next Elapsed comes an interval later.</summary>
        void Restart();

        /// <summary>Stop without firing.</summary>
        void Stop();
    }

    /// <summary>
    /// The core library is plain .NET, so there's no <c>DispatcherTimer</c> here. The UI wraps
    /// one in an <see cref="IDebounceTimer"/> and hands it to <see cref="AutoSaveGate"/>.
    /// </summary>
    public sealed class AutoSaveGate
    {
        /// <summary>
        /// Subscribes to <paramref name="timer"/>'s <c>Elapsed</c>; the timer isn't owned, so don't Dispose it.
        /// </summary>
        public AutoSaveGate(IDebounceTimer timer, Func<bool> save)
        {
            _timer = timer ?? throw new ArgumentNullException(nameof(timer));
            _save = save ?? throw new ArgumentNullException(nameof(save));
            // The subscription is never removed, so the gate lives as long as the timer raises
            // events.
            _timer.Elapsed += () => Flush();
        }

        public AutoSaveGate(IDebounceTimer timer, Action save)
            : this(timer, Wrap(save ?? throw new ArgumentNullException(nameof(save)))) { }

        /// <summary>
        /// A save given as an Action counts as successful unless it throws.
        /// </summary>
        static Func<bool> Wrap(Action save) => () => { save(); return true; };

        readonly IDebounceTimer _timer;
        readonly Func<bool> _save;
        /// <summary>
        /// This is a counter, so nested Suspend scopes are supported. Marks resume only when every
        /// scope has been disposed.
        /// </summary>
        int _suspended;

        /// <summary>Set by <see cref="MarkDirty"/>; cleared by a successful <see cref="Flush"/> or by <see cref="Cancel"/>.</summary>
        public bool IsDirty { get; private set; }

        /// <summary>True while a <see cref="Suspend"/> scope is open; marks are then dropped.</summary>
        public bool IsSuspended => _suspended > 0;

        /// <summary>A control the user changed. Restarts the debounce; when it elapses, it saves.</summary>
        public void MarkDirty()
        {
            // Marks made while suspended are dropped outright. Nothing is queued for after the
            // scope ends.
            if (_suspended > 0) return;
            IsDirty = true;
            _timer.Restart();
        }

        /// <summary>
        /// Persists now if something's dirty. The debounce's elapse callback calls this too,
        /// so nothing is written twice. Stops the running debounce.
        /// </summary>
        /// <returns>False only if the save itself threw or its callback returned false; IsDirty stays set then.</returns>
        public bool Flush()
        {
            // The timer is stopped first, so an explicit flush also cancels the pending elapse and
            // its second save.
            _timer.Stop();
            if (!IsDirty) return true;
            bool ok;
            try { ok = _save(); }
            catch { ok = false; }
            // After a failed save the flag stays dirty but the timer is stopped. Only another mark
            // or flush retries.
            if (ok) IsDirty = false;
            return ok;
        }

        /// <summary>Stop the debounce without saving, and forget the dirty flag.</summary>
        public void Cancel()
        {
            _timer.Stop();
            IsDirty = false;
        }

        /// <summary>
        /// Marks made inside are dropped. For control construction, which calls the handlers it
        /// registered, so a control saying what it already says re-marks it. The matching read is
        /// <see cref="IsSuspended"/>.
        /// </summary>
        public IDisposable Suspend()
        {
            _suspended++;
            return new Scope(this);
        }

        sealed class Scope : IDisposable
        {
            AutoSaveGate _gate;
            public Scope(AutoSaveGate gate) => _gate = gate;

            public void Dispose()
            {
                // The gate is cleared first, so disposing a scope twice decrements the counter
                // only once.
                var gate = _gate;
                _gate = null;
                if (gate != null) gate._suspended--;
            }
        }
    }
}
