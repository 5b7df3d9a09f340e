namespace BeldaLin.Core.Sleep;

/// <summary>What rests while a game is on: the hub's views, its sounds and its own process.</summary>
public sealed record SleepTargets(
    Action<SleepState> Room,
    Action<SleepState> HeroRig,
    Action<SleepState> News,
    Action<SleepState> Monitor,
    Action<SleepState> Ring,
    Action<SleepState> BetaLab,
    Action<SleepState> Sounds,
    IHubProcessTuning Tuning);

/// <summary>The named subscribers a sleep state is handed to, in the order they were added.</summary>
public sealed class SleepRegistry
{
    private readonly List<(string Name, Action<SleepState> Apply)> _subscribers = new();

    public IReadOnlyList<string> Names => _subscribers.Select(s => s.Name).ToList();

    public void Add(string name, Action<SleepState> apply) => _subscribers.Add((name, apply));

    /// <summary>Every subscriber gets the state, even when one before it throws.</summary>
    public void Apply(SleepState state)
    {
        foreach (var (_, apply) in _subscribers)
        {
            try { apply(state); } catch { /* one view failing to rest leaves the others resting */ }
        }
    }
}

public static class SleepWiring
{
    /// <summary>
    /// Registers each target; the hub's own process lowers its priority and trims its memory on
    /// rest, and gets its priority back on wake.
    /// </summary>
    public static SleepRegistry Build(SleepTargets targets)
    {
        var registry = new SleepRegistry();
        registry.Add(nameof(SleepTargets.Room), targets.Room);
        registry.Add(nameof(SleepTargets.HeroRig), targets.HeroRig);
        registry.Add(nameof(SleepTargets.News), targets.News);
        registry.Add(nameof(SleepTargets.Monitor), targets.Monitor);
        registry.Add(nameof(SleepTargets.Ring), targets.Ring);
        registry.Add(nameof(SleepTargets.BetaLab), targets.BetaLab);
        registry.Add(nameof(SleepTargets.Sounds), targets.Sounds);
        registry.Add(nameof(SleepTargets.Tuning), s =>
        {
            targets.Tuning.SetRestPriority(s.Asleep);
            if (s.Asleep) targets.Tuning.TrimMemory();
        });
        return registry;
    }
}
