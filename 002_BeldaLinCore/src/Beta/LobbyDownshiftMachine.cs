namespace BeldaLin.Core.Beta;

/// <summary>
/// The three-way branch described in the spec.
/// </summary>
public enum DownshiftAction { None, DownshiftToBalanced, RestoreOriginal }

/// <summary>
/// The GPU-adaptive downshift as a clock-injected state machine. Downshifts to Balanced
/// when GPU load has been below a low-water mark for more than holdSeconds, restores the
/// original plan once load crosses a high-water mark, and never acts when there is no GPU.
/// All time is injected (seconds, monotonic), so it is fully covered by plain unit tests.
/// </summary>
public sealed class LobbyDownshiftMachine
{
    /// <summary>
    /// Start time of the current run of samples below LowPercent; null when no run is in progress.
    /// </summary>
    private double? _lowSince;

    public double LowPercent { get; }
    public double HighPercent { get; }
    public double HoldSeconds { get; }
    public bool IsDownshifted { get; private set; }

    /// <summary>
    /// The gap between lowPercent and highPercent is the hysteresis band: a load of 40 with the
    /// defaults neither starts a hold nor triggers a restore.
    /// </summary>
    public LobbyDownshiftMachine(double lowPercent = 35.0, double highPercent = 45.0, double holdSeconds = 15.0)
    {
        LowPercent = lowPercent;
        HighPercent = highPercent;
        HoldSeconds = holdSeconds;
    }

    public DownshiftAction Update(double? gpuPercent, double nowSeconds)
    {
        if (gpuPercent is not { } g)
        {
            // No GPU samples → no action.
            return DownshiftAction.None;
        }

        // While downshifted, low samples are ignored, so only a reading at or above HighPercent
        // can end the downshift.
        if (IsDownshifted)
        {
            if (g >= HighPercent)
            {
                IsDownshifted = false;
                _lowSince = null;
                return DownshiftAction.RestoreOriginal;
            }
            return DownshiftAction.None;
        }

        if (g < LowPercent)
        {
            _lowSince ??= nowSeconds;
            // Strictly greater: with the 15-second default, a run that began at t=100 downshifts
            // at the first sample after t=115, not at t=115 itself.
            if (nowSeconds - _lowSince.Value > HoldSeconds)
            {
                IsDownshifted = true;
                return DownshiftAction.DownshiftToBalanced;
            }
        }
        else
        {
            // Any sample at or above LowPercent restarts the hold, so the 15 seconds must be
            // continuous.
            _lowSince = null;
        }

        return DownshiftAction.None;
    }

    public void Reset()
    {
        IsDownshifted = false;
        _lowSince = null;
    }
}
