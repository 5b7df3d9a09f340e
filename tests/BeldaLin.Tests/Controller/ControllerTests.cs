/*
 * Tests the controller helpers with fixed inputs. PadVisualMapper turns raw pad readings into lit
 * buttons, trigger amounts and stick positions. StickDriftDetector is fed timed stick samples and
 * judged on the verdict it returns. RealGamepadReader.ToBattery is checked on its own.
 */
using BeldaLin.Core.Controller;
using Xunit;

namespace BeldaLin.Tests.Controller;

public class ControllerTests
{
    [Fact]
    public void Maps_a_pad_state_to_lit_buttons_pulled_triggers_and_stick_positions()
    {
        // The asserts read these raw values as a full left trigger (255), an idle right trigger
        // (0), a left stick at 32767 and -32768, and a right stick at 0 and 16384.
        var state = new PadState(true, PadButtons.A | PadButtons.DPadLeft | PadButtons.RightShoulder,
            255, 0, 32767, -32768, 0, 16384);

        // 255 maps to 1.0, 32767 and -32768 map to 1 and -1, and 16384 maps to 0.5 to three
        // decimal places.
        var v = PadVisualMapper.Map(state);

        Assert.True(v.A && v.DPadLeft && v.RightShoulder);
        Assert.False(v.B || v.DPadRight || v.LeftShoulder);
        Assert.Equal((1.0, 0.0), (v.LeftTrigger, v.RightTrigger));
        Assert.Equal(new StickPoint(1, -1), v.LeftStick);
        Assert.Equal(0.5, v.RightStick.Y, 3);
        // A disconnected pad maps to PadVisual.Idle whatever its buttons and axes say.
        Assert.Equal(PadVisual.Idle, PadVisualMapper.Map(state with { Connected = false }));
    }

    [Fact]
    public void Drift_detector_tells_a_stick_resting_off_centre_from_a_centred_one_after_three_seconds()
    {
        // Both detectors use the same settings, so only the samples fed to them differ.
        var drifting = new StickDriftDetector(0.12, 0.04, 3);
        var centred = new StickDriftDetector(0.12, 0.04, 3);
        // The samples at 0, 1 and 2 seconds are too early for a verdict; the sample at 3 seconds
        // decides whether the stick drifts at 0.08 or is centred near 0.01.
        for (var s = 0; s < 3; s++)
        {
            Assert.Equal(DriftState.Inconclusive, drifting.Update(new StickPoint(0.08, 0), Seconds(s)).State);
            centred.Update(new StickPoint(0.01, -0.01), Seconds(s));
        }

        Assert.Equal(DriftState.Driftish, drifting.Update(new StickPoint(0.08, 0), Seconds(3)).State);
        Assert.Equal(DriftState.Centred, centred.Update(new StickPoint(0.01, -0.01), Seconds(3)).State);
    }

    [Fact]
    public void Drift_detector_restarts_its_watch_when_the_stick_is_pushed_and_forgets_on_reset()
    {
        var d = new StickDriftDetector(0.12, 0.04, 3);
        d.Update(new StickPoint(0.08, 0), Seconds(0));
        // Pushing to 0.9 at 1 s restarts the watch, so at 3 s only 2 s of rest have passed and the
        // verdict is still Inconclusive; by 6 s it becomes Driftish.
        d.Update(new StickPoint(0.9, 0), Seconds(1));
        Assert.Equal(DriftState.Inconclusive, d.Update(new StickPoint(0.08, 0), Seconds(3)).State);

        Assert.Equal(DriftState.Driftish, d.Update(new StickPoint(0.08, 0), Seconds(6)).State);
        // A single push after the verdict does not clear it; only Reset returns the detector to
        // Inconclusive.
        Assert.Equal(DriftState.Driftish, d.Update(new StickPoint(0.9, 0), Seconds(7)).State);
        d.Reset();
        Assert.Equal(DriftState.Inconclusive, d.Update(new StickPoint(0.08, 0), Seconds(10)).State);
    }

    [Fact]
    public void Battery_reading_maps_xinput_type_and_level()
    {
        // The asserts fix the mapping: (2, 1) is a wireless pad on low, (3, 3) reads "Battery
        // full", (1, 3) reads "Wired", and a type of 0xFF is Unknown.
        Assert.Equal(new PadBattery(BatteryKind.Wireless, BatteryLevel.Low), RealGamepadReader.ToBattery(2, 1));
        Assert.Equal("Battery full", RealGamepadReader.ToBattery(3, 3).Text);
        Assert.Equal("Wired", RealGamepadReader.ToBattery(1, 3).Text);
        Assert.Equal(BatteryKind.Unknown, RealGamepadReader.ToBattery(0xFF, 0).Kind);
    }

    private static TimeSpan Seconds(int s) => TimeSpan.FromSeconds(s);
}
