using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta;

/// <summary>
/// Remembers when the player last pressed a window-switching key (Alt, Win, or Ctrl+Esc), so a
/// foreground change shortly after reads as the player's own choice.
/// </summary>
public sealed class KeyIntentTracker
{
    /// <summary>How long after such a key a foreground change still counts as intended.</summary>
    public static readonly TimeSpan IntentWindow = TimeSpan.FromSeconds(2);

    private long _lastTicks = long.MinValue;

    public void Sample(FocusKeys keys, DateTime nowUtc)
    {
        bool intent = (keys & (FocusKeys.Alt | FocusKeys.Win)) != 0
            || (keys & (FocusKeys.Ctrl | FocusKeys.Esc)) == (FocusKeys.Ctrl | FocusKeys.Esc);
        if (intent) Interlocked.Exchange(ref _lastTicks, nowUtc.Ticks);
    }

    public bool Recent(DateTime nowUtc)
    {
        long last = Interlocked.Read(ref _lastTicks);
        return last != long.MinValue && nowUtc.Ticks - last <= IntentWindow.Ticks;
    }
}
