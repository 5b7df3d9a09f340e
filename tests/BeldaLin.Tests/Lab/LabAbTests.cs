/*
 * Tests LabAbCoordinator, which on each Tick alternates a setting between side A (off) and side B
 * (on) while Game Mode is active, and collects frame times for each side. On Stop it puts the
 * setting back, clears the lab flip entry in the engine's restore store and writes a result text.
 * The Rig fixture gives the coordinator and each StepAbSwitch the same engine, timer, registry,
 * power values and log.
 */
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Lab;
using BeldaLin.Tests.Fakes;
using BeldaLin.Tests.GameMode;
using Xunit;

namespace BeldaLin.Tests.Lab;

public class LabAbTests
{
    /// <summary>
    /// Each tick one interval after the previous one moves the run to the other side.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    /// <summary>Built as MainViewModel.Scan.cs builds it.</summary>
    private static LabAbCoordinator NewLab(Rig rig) => new(rig.Engine,
        setting => new StepAbSwitch(setting, rig.Engine, rig.Timer, rig.Registry, new FakePowerSettings(rig.Power), rig.Log),
        m => rig.Log.Log("Warn", m));

    /// <summary>
    /// Passes fixed conditions: the lab is enabled, a game is running and the watcher does not own
    /// the frames, along with the engine's current active state.
    /// </summary>
    private static void Tick(LabAbCoordinator lab, Rig rig, AbSetting setting, DateTime now) =>
        lab.Tick(now, enabled: true, setting, Interval, rig.Engine.IsActive, gameRunning: true, watcherOwnsFrames: false);

    private static uint CoreParking(Rig rig, bool ac) =>
        rig.Power.Values[FakePowerControl.Key("balanced", ProcessorPowerStep.CoreParkingMinCores, ac)];

    [Fact]
    public void An_AB_run_flips_its_setting_collects_both_sides_and_reports_a_verdict()
    {
        using var rig = new Rig();
        // Core parking min cores starts at 10 on both AC and DC, so keeping cores awake has a
        // value to change.
        foreach (var ac in new[] { true, false }) rig.Power.Values[FakePowerControl.Key("balanced", ProcessorPowerStep.CoreParkingMinCores, ac)] = 10;
        var config = Rig.Config();
        config.KeepCoresAwake = true;
        rig.Engine.TurnOn(config);
        var lab = NewLab(rig);
        var t = rig.Clock.UtcNow;
        // Two stretches a side: about 100 FPS without, 125 FPS with.
        var frameMs = new[] { 10.0, 8.0, 10.2, 8.1 };

        for (var i = 0; i < frameMs.Length; i++)
        {
            var start = t + i * Interval;
            Tick(lab, rig, AbSetting.KeepCoresAwake, start);
            Assert.Equal(i % 2 == 0 ? AbSide.A : AbSide.B, lab.Harness!.CurrentSide);
            // Side A leaves the value at 10 and side B sets it to 100.
            Assert.Equal(i % 2 == 0 ? 10u : 100u, CoreParking(rig, ac: true));
            // Each side gets 20 frames of 50 ms at one second and 500 frames at ten seconds. Since
            // A and B each end with exactly 1000 frames, the early batches are not counted.
            lab.AddFrameTimes(start + TimeSpan.FromSeconds(1), Enumerable.Repeat(50.0, 20).ToList());
            lab.AddFrameTimes(start + TimeSpan.FromSeconds(10), Enumerable.Repeat(frameMs[i], 500).ToList());
        }
        lab.Stop(t + 4 * Interval);

        var result = lab.Harness!.Result();
        // Four ticks give three flips, and Stop ends the run.
        Assert.Equal((3, false), (lab.Harness.Flips, lab.Harness.IsRunning));
        Assert.Equal((1000, 1000), (result.A.Frames, result.B.Frames));
        // A averages 10.1 ms (about 99 FPS) and B 8.05 ms (about 124 FPS). The B−A gap of about 25
        // FPS lies inside an interval that is above zero and below 60.
        Assert.True(result.HasCi && result.CiLowerFps > 0 && result.CiUpperFps < 60);
        Assert.Contains("B-A 95% CI", lab.ResultText);
        // After Stop the DC value is 100, the value Game Mode's KeepCoresAwake config gives, and
        // not side A's 10.
        Assert.Equal(100u, CoreParking(rig, ac: false));
        // Stop leaves no pending flip in the restore store.
        Assert.Null(rig.Engine.RestoreStore.Load()!.LabFlip);
    }

    [Fact]
    public void Game_Mode_off_undoes_a_flip_in_progress()
    {
        using var rig = new Rig();
        rig.Engine.TurnOn(Rig.Config());
        var lab = NewLab(rig);
        var t = rig.Clock.UtcNow;
        // The first tick starts side A. The second switches to B, which holds a timer resolution
        // request of 5000.
        Tick(lab, rig, AbSetting.TimerResolution, t);
        Tick(lab, rig, AbSetting.TimerResolution, t + Interval);
        Assert.Equal(new[] { 5000u }, rig.Timer.Held);

        Assert.True(rig.Engine.TurnOff().Success);
        // The first tick after Game Mode goes off ends the run. The hold is gone, and a result
        // text is still written.
        Tick(lab, rig, AbSetting.TimerResolution, t + 2 * Interval);

        Assert.Empty(rig.Timer.Held);
        Assert.False(lab.Harness!.IsRunning);
        Assert.NotNull(lab.ResultText);
    }

    [Fact]
    public void A_setting_already_on_outside_Game_Mode_is_refused_once_and_left_alone()
    {
        using var rig = new Rig();
        // The value is already 100 before Game Mode turns on, so both sides would match and the
        // lab reports nothing to compare.
        foreach (var ac in new[] { true, false }) rig.Power.Values[FakePowerControl.Key("balanced", ProcessorPowerStep.CoreParkingMinCores, ac)] = 100;
        rig.Engine.TurnOn(Rig.Config());
        var lab = NewLab(rig);

        Tick(lab, rig, AbSetting.KeepCoresAwake, rig.Clock.UtcNow);
        Tick(lab, rig, AbSetting.KeepCoresAwake, rig.Clock.UtcNow + Interval);

        Assert.Null(lab.Harness);
        Assert.Contains("nothing to compare", lab.Notice);
        // Two ticks log "could not start" only once, so the refusal is not repeated on every tick.
        Assert.Single(rig.Log.Lines, l => l.Contains("could not start"));
        Assert.Null(rig.Engine.RestoreStore.Load()!.LabFlip);
    }
}
