/*
 * Tracks the room's lighting stage and the timing of its intro. RoomStageMachine runs a boot from
 * Off through PcOn to Rgb or Warm, depending on the stored game-mode flag, and holds mode changes
 * made during a boot until it ends. RoomIntro gives the flicker timeline and fades, and
 * MonitorZones maps pointer positions and directions to two monitor tiles.
 */
namespace BeldaLin.App.Views;

using System;
using System.Collections.Generic;

public sealed class RoomStageMachine
{
    public static IReadOnlyList<RoomStage> BootOrder { get; } =
        new[] { RoomStage.Off, RoomStage.PcOn, RoomStage.Warm };

    public RoomStage Stage { get; private set; } = RoomStage.Off;

    public bool IsBooting { get; private set; }

    private bool _gameModeOn;

    public void BeginBoot()
    {
        Stage = RoomStage.Off;
        IsBooting = true;
    }

    /// <summary>
    /// Each call moves one stage: Off goes to PcOn, and any other stage ends the boot at Rgb or
    /// Warm. Returns null when no boot is running.
    /// </summary>
    public RoomStage? AdvanceBoot()
    {
        if (!IsBooting)
        {
            return null;
        }
        if (Stage == RoomStage.Off)
        {
            Stage = RoomStage.PcOn;
            return Stage;
        }
        IsBooting = false;
        Stage = _gameModeOn ? RoomStage.Rgb : RoomStage.Warm;
        return Stage;
    }

    public RoomStage FinishBoot()
    {
        IsBooting = false;
        Stage = _gameModeOn ? RoomStage.Rgb : RoomStage.Warm;
        return Stage;
    }

    /// <summary>
    /// The flag is always stored, but during a boot null is returned because the boot's final step
    /// reads it. Otherwise this returns the new stage, or null if the stage is unchanged.
    /// </summary>
    public RoomStage? SetGameMode(bool on)
    {
        _gameModeOn = on;
        if (IsBooting)
        {
            return null;
        }
        var wanted = on ? RoomStage.Rgb : RoomStage.Warm;
        if (wanted == Stage)
        {
            return null;
        }
        Stage = wanted;
        return Stage;
    }

    public RoomStage Resync(bool gameModeOn)
    {
        _gameModeOn = gameModeOn;
        IsBooting = false;
        Stage = gameModeOn ? RoomStage.Rgb : RoomStage.Warm;
        return Stage;
    }

    public void Jump(RoomStage stage)
    {
        IsBooting = false;
        Stage = stage;
        // Game mode is inferred from the target, so jumping to any stage but Rgb turns it off.
        _gameModeOn = stage == RoomStage.Rgb;
    }
}

public readonly record struct IntroStep(bool LightsOn, int Ms);

public static class RoomIntro
{
    public const int HoldMs = 1000;
    public const int ReducedFadeMs = 300;

    public static RoomStage StartStage(bool gameModeOn) =>
        gameModeOn ? RoomStage.Rgb : RoomStage.Off;

    public static bool Plays(bool gameModeOn) => !gameModeOn;

    public static IReadOnlyList<IntroStep> Timeline(bool reducedMotion)
    {
        return reducedMotion
            ? new[] { new IntroStep(false, HoldMs), new IntroStep(true, 0) }
            : new[]
            {
                new IntroStep(false, HoldMs),
                new IntroStep(true, 60),
                new IntroStep(false, 80),
                new IntroStep(true, 50),
                new IntroStep(false, 120),
                new IntroStep(true, 40),
                new IntroStep(false, 60),
                new IntroStep(true, 0)
            };
    }

    public static int FinalFadeMs(bool reducedMotion) => reducedMotion ? ReducedFadeMs : 700;

    public static int FlickerMs(bool reducedMotion)
    {
        var total = 0;
        var line = Timeline(reducedMotion);
        // Starts at 1 to skip the initial hold: the full timeline sums 60+80+50+120+40+60 = 410
        // ms, and the reduced one sums to 0.
        for (var i = 1; i < line.Count; i++)
        {
            total += line[i].Ms;
        }
        return total;
    }
}

public static class MonitorZones
{
    public const int None = 0;
    public const int Hub = 1;
    public const int News = 2;

    public const double SideInset = 8;
    public const double BottomInset = 8;
    public const double TopInset = 46;

    public static int TileAt(double x, double width)
    {
        if (width <= 0 || x < 0 || x > width)
        {
            return None;
        }
        // The midpoint itself counts as News.
        return x < width / 2 ? Hub : News;
    }

    public static int Step(int current, int direction) =>
        direction < 0 ? Hub : direction > 0 ? News : current;

    /// <summary>
    /// For example, 800 by 600 gives (8, 46, 784, 546); sizes are clamped to at least 1, so a tiny
    /// viewport still gives a Rect with positive size.
    /// </summary>
    public static System.Windows.Rect BezelFrame(double viewportW, double viewportH) =>
        new(SideInset, TopInset, Math.Max(1, viewportW - SideInset * 2), Math.Max(1, viewportH - TopInset - BottomInset));
}
