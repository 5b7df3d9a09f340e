/*
 * Tests the static checks that tie a process handle to the process recorded earlier by start time,
 * image path and protection. It also tests the priority class used on undo and the mapping of
 * device paths to drive letters.
 */
using BeldaLin.Core.Platform;
using Xunit;

namespace BeldaLin.Tests.Platform;

public class ProcessIdentityTests
{
    private static readonly DateTime Start = new(2024, 5, 1, 18, 30, 12, DateTimeKind.Utc);
    private static bool NeverProtected(string path) => false;

    [Fact]
    public void Same_start_ignores_the_kind_and_a_saved_files_rounding_but_not_a_reused_pid()
    {
        // A difference of 1234 ticks and a local-time kind still count as the same start, while a
        // whole second does not.
        Assert.True(ProcessIdentity.SameStart(Start.AddTicks(1234), Start.ToLocalTime()));
        Assert.False(ProcessIdentity.SameStart(Start, Start.AddSeconds(1)));
    }

    [Fact]
    public void A_handle_is_refused_for_another_start_another_image_or_a_protected_image()
    {
        const string exe = @"C:\Apps\Tool.exe";
        // The image paths differ only in case and still match.
        Assert.True(ProcessIdentity.HandleVerified(Start, exe, true, true, Start, true, @"c:\apps\tool.exe", NeverProtected));
        // A start 3 s later means the pid belongs to another process.
        Assert.False(ProcessIdentity.HandleVerified(Start, exe, true, true, Start.AddSeconds(3), true, exe, NeverProtected));
        Assert.False(ProcessIdentity.HandleVerified(Start, exe, true, true, Start, true, @"C:\Other\Tool.exe", NeverProtected));
        // A protected image is refused even when the start and path match.
        Assert.False(ProcessIdentity.HandleVerified(Start, exe, true, true, Start, true, exe, _ => true));
        // A null expected path is refused here, where the other arguments pass.
        Assert.False(ProcessIdentity.HandleVerified(Start, null, true, true, Start, true, exe, NeverProtected));
    }

    [Fact]
    public void Without_an_expected_path_the_start_time_alone_verifies_even_an_unreadable_image()
    {
        // With the flags false and empty paths, the start time alone decides, so a null expected
        // start fails.
        Assert.True(ProcessIdentity.HandleVerified(Start, "", false, true, Start, false, "", NeverProtected));
        Assert.False(ProcessIdentity.HandleVerified(null, "", false, true, Start, false, "", NeverProtected));
    }

    [Fact]
    public void An_undo_puts_realtime_back_as_high_and_other_classes_unchanged()
    {
        // RealTime is never restored and comes back as High. Other classes are kept, and null
        // gives Normal.
        Assert.Equal("High", PriorityClamp.ForUndo("RealTime"));
        Assert.Equal("BelowNormal", PriorityClamp.ForUndo("BelowNormal"));
        Assert.Equal("Normal", PriorityClamp.ForUndo(null));
    }

    [Fact]
    public void A_device_path_maps_to_its_drive_only_at_a_whole_device_name()
    {
        var map = new Dictionary<string, string>
        {
            [@"\Device\HarddiskVolume1"] = "D:",
            [@"\Device\HarddiskVolume10"] = "C:",
        };

        // HarddiskVolume1 is a prefix of HarddiskVolume10, so matching only whole device names
        // gives C: rather than D:.
        Assert.Equal(@"C:\Games\Game.exe", ProcessImagePathReader.ToDrivePath(@"\Device\HarddiskVolume10\Games\Game.exe", map));
        // A path under a device with no mapping returns null.
        Assert.Null(ProcessImagePathReader.ToDrivePath(@"\Device\Mup\server\share\a.exe", map));
    }
}
