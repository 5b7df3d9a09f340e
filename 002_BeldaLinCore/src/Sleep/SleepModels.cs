namespace BeldaLin.Core.Sleep;

/// <summary>A sleep state snapshot. Seq orders snapshots: a higher Seq is newer.</summary>
public readonly record struct SleepState(
    bool Asleep,
    string GameName,
    SleepReason Reason,
    long Seq = 0);

/// <summary>Accepts only snapshots whose Seq is higher than the last accepted one.</summary>
public sealed class SleepStateSequencer
{
    private long _last;

    public bool TryAccept(SleepState s)
    {
        // A snapshot left at the default Seq of 0 is never accepted, and neither is an equal or
        // older one, so duplicates are dropped.
        if (s.Seq <= _last)
        {
            return false;
        }

        _last = s.Seq;
        return true;
    }
}

public readonly record struct ScreenRect(
    int Left,
    int Top,
    int Right,
    int Bottom);

public sealed record ForegroundWindowInfo(
    int Pid,
    string ProcessName,
    ScreenRect Window,
    ScreenRect Monitor,
    bool HasCaption);
