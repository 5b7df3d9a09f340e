/*
 * Generates repeatable brightness keyframes for three light groups that flicker before settling at
 * full level. DurationMs rebuilds every group from the same seed to find when the last one ends.
 */
namespace BeldaLin.App.Views;

using System;
using System.Collections.Generic;

public readonly record struct LightKey(int Ms, double Level);

public static class LightWarmUp
{
    public const int GroupCount = 3;

    private const int RampMs = 14;

    public static IReadOnlyList<LightKey> Keys(int seed, int group)
    {
        // Seed and group are mixed so each group gets its own sequence, and the same seed always
        // reproduces it.
        var random = new Random(seed * 7919 + group * 104729 + 17);
        var keys = new List<LightKey> { new(0, 0) };
        // Groups start 110 ms apart plus 0–69 ms of jitter; the hold key is skipped at 0 so there
        // is no duplicate of the first key.
        var clock = group * 110 + random.Next(0, 70);
        if (clock > 0)
        {
            keys.Add(new LightKey(clock, 0));
        }
        // Runs 2 to 4 cycles: a 14 ms rise to a 0.45–0.85 flare that sags to 90–100% over 30–120
        // ms, then a 14 ms drop to a 0.04–0.16 dim held for 30–120 ms.
        var flickers = random.Next(2, 5);
        for (var i = 0; i < flickers; i++)
        {
            var flareLevel = 0.45 + random.NextDouble() * 0.40;
            var dimLevel = 0.04 + random.NextDouble() * 0.12;
            var onSpan = random.Next(30, 121);
            var offSpan = random.Next(30, 121);
            clock += RampMs;
            keys.Add(new LightKey(clock, flareLevel));
            clock += onSpan;
            keys.Add(new LightKey(clock, flareLevel * (0.90 + random.NextDouble() * 0.10)));
            clock += RampMs;
            keys.Add(new LightKey(clock, dimLevel));
            clock += offSpan;
            keys.Add(new LightKey(clock, dimLevel));
        }
        clock += 170 + random.Next(0, 80);
        keys.Add(new LightKey(clock, 1));
        clock += 90;
        keys.Add(new LightKey(clock, 0.93 + random.NextDouble() * 0.04));
        clock += 140;
        keys.Add(new LightKey(clock, 1));
        return keys;
    }

    public static int DurationMs(int seed)
    {
        var end = 0;
        for (var group = 0; group < GroupCount; group++)
        {
            var keys = Keys(seed, group);
            end = Math.Max(end, keys[^1].Ms);
        }
        return end;
    }
}
