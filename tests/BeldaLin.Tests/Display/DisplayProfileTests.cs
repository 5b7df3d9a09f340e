/*
 * Tests DisplayProfileService against one fake display that offers a native mode and a low mode
 * and starts in the native one. The tests share the fake store, display and timer, so a second
 * service built over them stands in for the program's next start. A manual apply switches the mode
 * at once and keeps a pending revert, which either the timer or a confirm settles. The revert file
 * is left in the store for as long as a change is still unsettled.
 */
using BeldaLin.Core.Display;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Models;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Display;

public class DisplayProfileTests
{
    private static readonly DisplayMode Native = new(2560, 1440, 144), Low = new(1920, 1080, 60);

    private readonly FakeAppDataStore _store = new();
    private readonly FakeDisplayControl _display = new();
    private readonly FakeRevertTimer _timer = new();
    private readonly FakeLogSink _log = new();

    /// <summary>
    /// The display is added in the native mode with both modes available, so the fake accepts an
    /// apply of either one.
    /// </summary>
    public DisplayProfileTests() => _display.Displays.Add(new DisplayInfo
    {
        DeviceName = @"\\.\DISPLAY1", MonitorId = "DEL4321", FriendlyName = "Dell", CurrentMode = Native,
        AvailableModes = { Native, Low },
    });

    /// <summary>Built as MainViewModel.Checks.cs builds it: Game Mode blocks it, the revert file in app data.</summary>
    private DisplayProfileService NewService(bool gameModeOn = false) =>
        new(_display, new DisplayProfileStore(_store), _timer, _log, () => gameModeOn, _store);

    /// <summary>
    /// The new profile targets the same device name and monitor id as the fake display; the `!`
    /// means a successful Add returns the saved profile.
    /// </summary>
    private SavedDisplayProfile SaveLowProfile(DisplayProfileService service) =>
        service.Store.Add("Low", new[] { new DisplayTarget { DeviceName = @"\\.\DISPLAY1", MonitorId = "DEL4321", Mode = Low } }, out _)!;

    private DisplayMode Current => _display.Displays[0].CurrentMode;

    [Fact]
    public void A_profile_applied_by_hand_goes_back_when_the_countdown_ends_and_stays_when_kept()
    {
        var service = NewService();
        var profile = SaveLowProfile(service);

        // Left unanswered, the apply is undone when the timer elapses and the display is back in
        // its native mode.
        var unanswered = service.ApplyManual(profile);
        Assert.True(unanswered.Success);
        Assert.Equal(Low, Current);
        _timer.Elapse();
        Assert.True(unanswered.Pending!.IsDone);
        Assert.Equal(Native, Current);

        // Once the change is confirmed, the timer no longer reverts it, a later Revert returns
        // false, and the revert file is deleted.
        var kept = service.ApplyManual(profile).Pending!;
        Assert.True(kept.Confirm());
        _timer.Elapse();
        Assert.False(kept.Revert());
        Assert.Equal(Low, Current);
        Assert.False(_store.Exists(DisplayProfileService.PendingRevertFileName));
    }

    [Fact]
    public void A_change_left_unanswered_by_a_closed_program_is_put_back_at_the_next_start()
    {
        var before = NewService();
        before.ApplyManual(SaveLowProfile(before));

        // A fresh service over the same store finds the unanswered change and puts the native mode
        // back, with no failures.
        var failures = NewService().RevertStaleOnStartup();

        Assert.Empty(failures);
        Assert.Equal(Native, Current);
        Assert.False(_store.Exists(DisplayProfileService.PendingRevertFileName));
    }

    [Fact]
    public void While_Game_Mode_is_on_a_profile_is_refused_and_a_stale_change_is_kept_for_later()
    {
        var before = NewService();
        var profile = SaveLowProfile(before);
        before.ApplyManual(profile);

        // With Game Mode reported on, the manual apply is refused and the startup revert leaves
        // the change alone.
        var blocked = NewService(gameModeOn: true);

        Assert.False(blocked.ApplyManual(profile).Success);
        // The startup revert returns the friendly names of the displays it did not put back, and
        // the revert file stays in place for a later start.
        Assert.Equal(new[] { "Dell" }, blocked.RevertStaleOnStartup());
        Assert.Equal(Low, Current);
        Assert.True(_store.Exists(DisplayProfileService.PendingRevertFileName));
    }
}
