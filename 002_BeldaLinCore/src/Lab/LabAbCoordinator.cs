using BeldaLin.Core.GameMode;

namespace BeldaLin.Core.Lab;

/// <summary>
/// One A/B run: the side in force, the flips so far, and the frame times of each side's stretches.
/// </summary>
public sealed class AbHarness
{
    private readonly List<(AbSide Side, List<double> FrameTimesMs)> _stretches = new();

    internal AbHarness(AbSetting setting, DateTime now)
    {
        Setting = setting;
        IsRunning = true;
        NewStretch(AbSide.A, now);
    }

    public AbSetting Setting { get; }
    public bool IsRunning { get; internal set; }
    public AbSide CurrentSide { get; private set; }
    public int Flips { get; private set; }
    internal DateTime SideStartedUtc { get; private set; }

    internal void Flip(DateTime now)
    {
        Flips++;
        NewStretch(CurrentSide == AbSide.A ? AbSide.B : AbSide.A, now);
    }

    internal void Add(IEnumerable<double> frameTimesMs) =>
        _stretches[^1].FrameTimesMs.AddRange(frameTimesMs.Where(ms => ms > 0 && double.IsFinite(ms)));

    /// <summary>
    /// Each side's frames pooled, and a Welch 95% interval of B minus A over the stretches' average
    /// FPS (frames within one stretch are not independent), once each side has two stretches.
    /// </summary>
    public AbResult Result()
    {
        var result = new AbResult { A = Stats(AbSide.A), B = Stats(AbSide.B) };
        var a = StretchFps(AbSide.A);
        var b = StretchFps(AbSide.B);
        if (a.Count < 2 || b.Count < 2) return result;
        double va = Variance(a) / a.Count, vb = Variance(b) / b.Count;
        var se = Math.Sqrt(va + vb);
        var df = se == 0 ? 1 : Math.Pow(va + vb, 2) / (va * va / (a.Count - 1) + vb * vb / (b.Count - 1));
        var diff = b.Average() - a.Average();
        var half = T975(df) * se;
        result.CiLowerFps = diff - half;
        result.CiUpperFps = diff + half;
        result.HasCi = true;
        return result;
    }

    private void NewStretch(AbSide side, DateTime now)
    {
        CurrentSide = side;
        SideStartedUtc = now;
        _stretches.Add((side, new List<double>()));
    }

    private AbSideStats Stats(AbSide side)
    {
        var ms = _stretches.Where(s => s.Side == side).SelectMany(s => s.FrameTimesMs).OrderBy(x => x).ToList();
        if (ms.Count == 0) return new AbSideStats();
        var seconds = ms.Sum() / 1000.0;
        // The 1% low is the frame rate of the 99th percentile frame time.
        var p99 = ms[Math.Min(ms.Count - 1, (int)Math.Ceiling(ms.Count * 0.99) - 1)];
        return new AbSideStats { Frames = ms.Count, Seconds = seconds, AvgFps = ms.Count / seconds, Low1PercentFps = 1000.0 / p99 };
    }

    private List<double> StretchFps(AbSide side) => _stretches
        .Where(s => s.Side == side && s.FrameTimesMs.Count > 0)
        .Select(s => s.FrameTimesMs.Count * 1000.0 / s.FrameTimesMs.Sum())
        .ToList();

    private static double Variance(List<double> xs)
    {
        var mean = xs.Average();
        return xs.Sum(x => (x - mean) * (x - mean)) / (xs.Count - 1);
    }

    /// <summary>Two-sided 95% Student t quantile, rounded down to whole degrees of freedom.</summary>
    private static double T975(double df)
    {
        double[] table = { 12.706, 4.303, 3.182, 2.776, 2.571, 2.447, 2.365, 2.306, 2.262, 2.228, 2.201, 2.179, 2.160, 2.145, 2.131,
                           2.120, 2.110, 2.101, 2.093, 2.086, 2.080, 2.074, 2.069, 2.064, 2.060, 2.056, 2.052, 2.048, 2.045, 2.042 };
        var n = (int)Math.Floor(df);
        return n < 1 ? table[0] : n <= table.Length ? table[n - 1] : 1.96;
    }
}

/// <summary>
/// Runs the Lab A/B research switch from the frame timer: while armed, with Game Mode on and a game
/// running, it flips the chosen setting every interval, collects the game's frame times for each
/// side and, when the run ends, reports the verdict. Ending a run always puts the setting back.
/// </summary>
public sealed class LabAbCoordinator
{
    /// <summary>Frames right after a flip are left out while the machine settles on the new side.</summary>
    public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(5);

    private readonly GameModeEngine _engine;
    private readonly Func<AbSetting, IAbSwitch> _switchFor;
    private readonly Action<string> _warn;
    private readonly object _lock = new();
    private IAbSwitch? _switch;
    private AbSetting? _refused;

    public LabAbCoordinator(GameModeEngine engine, Func<AbSetting, IAbSwitch> switchFor, Action<string> warn)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _switchFor = switchFor ?? throw new ArgumentNullException(nameof(switchFor));
        _warn = warn ?? (_ => { });
    }

    /// <summary>The current or last run; null before the first.</summary>
    public AbHarness? Harness { get; private set; }

    /// <summary>The verdict of the last finished run; null until one finishes.</summary>
    public string? ResultText { get; private set; }

    /// <summary>Why an armed switch is not running, or null.</summary>
    public string? Notice { get; private set; }

    public void Tick(DateTime now, bool enabled, AbSetting setting, TimeSpan interval, bool gameModeOn, bool gameRunning,
        bool watcherOwnsFrames)
    {
        lock (_lock)
        {
            if (!enabled || !gameModeOn || !gameRunning || watcherOwnsFrames)
            {
                End();
                _refused = null;
                Notice = enabled && watcherOwnsFrames
                    ? "A/B waits: the background watcher has the game's frames."
                    : null;
                return;
            }
            // Game Mode turning on or off holds the restore state; the next tick tries again.
            if (_engine.IsBusy) return;
            if (Harness is { IsRunning: true } running && running.Setting != setting) End();

            if (Harness is not { IsRunning: true } harness)
            {
                // A setting that could not be flipped is not tried again until the game or Game Mode ends.
                if (_refused != setting) Begin(now, setting);
            }
            else if (now - harness.SideStartedUtc >= interval)
            {
                try
                {
                    _switch!.Set(harness.CurrentSide == AbSide.A);
                    harness.Flip(now);
                }
                catch (Exception ex)
                {
                    Fail($"Lab A/B: could not flip {AbSettings.Label(setting)}: {ex.Message}", setting);
                    End();
                }
            }
        }
    }

    /// <summary>Ends a running test, puts its setting back and reports its verdict.</summary>
    public void Stop(DateTime now)
    {
        lock (_lock)
        {
            End();
            Notice = null;
        }
    }

    /// <summary>The game's frame times in milliseconds, counted for the side in force.</summary>
    public void AddFrameTimes(DateTime now, IReadOnlyList<double> frameTimesMs)
    {
        lock (_lock)
        {
            if (Harness is { IsRunning: true } h && now - h.SideStartedUtc >= SettleTime) h.Add(frameTimesMs);
        }
    }

    private void Begin(DateTime now, AbSetting setting)
    {
        IAbSwitch? sw = null;
        try
        {
            sw = _switchFor(setting);
            sw.Begin();
            sw.Set(false);
            _switch = sw;
            Harness = new AbHarness(setting, now);
            Notice = null;
        }
        catch (Exception ex)
        {
            Fail($"Lab A/B: could not start {AbSettings.Label(setting)}: {ex.Message}", setting);
            try { sw?.Restore(); }
            catch (Exception rex) { _warn($"Lab A/B: could not put {AbSettings.Label(setting)} back: {rex.Message}"); }
        }
    }

    private void End()
    {
        if (Harness is not { IsRunning: true } h) return;
        h.IsRunning = false;
        try { _switch?.Restore(); }
        catch (Exception ex) { _warn($"Lab A/B: could not put {AbSettings.Label(h.Setting)} back: {ex.Message}"); }
        _switch = null;
        ResultText = $"{AbSettings.Label(h.Setting)} (A without, B with, {h.Flips} flips): {h.Result().Summary}";
    }

    private void Fail(string message, AbSetting setting)
    {
        _refused = setting;
        Notice = message;
        _warn(message);
    }
}
