namespace BeldaLin.Core.Scan;

/// <summary>
/// The steps of one scan, in order; the current label is that of the first step not yet done.
/// LabelChanged may be raised off the UI thread.
/// </summary>
public sealed class ScanProgress
{
    public const string FindingGames = "Finding games…";
    public const string CheckingApps = "Checking apps and launchers…";
    public const string ReadingHardware = "Reading hardware…";

    private readonly string[] _steps;
    private readonly HashSet<string> _done = new();
    private readonly object _gate = new();

    private ScanProgress(params string[] steps) => _steps = steps;

    /// <summary>The steps of the scan the hub runs at startup and on the Scan button.</summary>
    public static ScanProgress ForStartup() => new(FindingGames, CheckingApps, ReadingHardware);

    public event Action<string>? LabelChanged;

    /// <summary>Once every step is done, the last one's label stays.</summary>
    public string CurrentLabel
    {
        get { lock (_gate) return _steps.FirstOrDefault(s => !_done.Contains(s)) ?? _steps[^1]; }
    }

    /// <summary>Marks a step done; a step this progress doesn't list, or one already done, changes nothing.</summary>
    public void Complete(string step)
    {
        string before, after;
        lock (_gate)
        {
            before = CurrentLabel;
            if (!_steps.Contains(step) || !_done.Add(step)) return;
            after = CurrentLabel;
        }
        if (after != before) LabelChanged?.Invoke(after);
    }
}
