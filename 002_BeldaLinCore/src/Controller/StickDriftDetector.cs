namespace BeldaLin.Core.Controller;

/// <summary>
/// Watches one stick while it is left alone and tells whether it rests off centre. A sample
/// outside the rest radius is the player moving the stick: it starts the watch again and keeps
/// the last verdict.
/// </summary>
public sealed class StickDriftDetector
{
    private readonly double _restRadius;
    private readonly double _driftThreshold;
    private readonly TimeSpan _restNeeded;

    private TimeSpan? _restStart;
    private double _sumX, _sumY;
    private int _samples;
    private DriftState _state;

    /// <param name="restRadius">How near centre a sample must be to count as the stick left alone.</param>
    /// <param name="driftThreshold">How far from centre the mean rest position may lie and still read as centred.</param>
    /// <param name="restSeconds">How long the stick must rest before a verdict.</param>
    public StickDriftDetector(double restRadius, double driftThreshold, int restSeconds)
    {
        _restRadius = restRadius;
        _driftThreshold = driftThreshold;
        _restNeeded = TimeSpan.FromSeconds(restSeconds);
    }

    /// <summary>Feeds one sample taken at <paramref name="now"/>.</summary>
    public DriftResult Update(StickPoint p, TimeSpan now)
    {
        if (p.Magnitude > _restRadius)
        {
            StartOver();
            return new DriftResult(_state);
        }

        _restStart ??= now;
        _sumX += p.X;
        _sumY += p.Y;
        _samples++;
        if (now - _restStart.Value >= _restNeeded)
        {
            var mean = new StickPoint(_sumX / _samples, _sumY / _samples);
            _state = mean.Magnitude > _driftThreshold ? DriftState.Driftish : DriftState.Centred;
        }
        return new DriftResult(_state);
    }

    /// <summary>Forgets the history and the verdict.</summary>
    public void Reset()
    {
        StartOver();
        _state = DriftState.Inconclusive;
    }

    private void StartOver()
    {
        _restStart = null;
        _sumX = _sumY = 0;
        _samples = 0;
    }
}

/// <summary>One <see cref="StickDriftDetector.Update"/> result.</summary>
public readonly record struct DriftResult(DriftState State);
