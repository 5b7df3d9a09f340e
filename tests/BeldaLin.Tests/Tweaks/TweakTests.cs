/*
 * Checks tweak detection and undo against registry values. TweakDetector reports whether each
 * catalogued tweak is set and whether a backup exists. TweakUndo backs up the current value before
 * writing the default, so PutBack can restore it. Both share one TweakUndoStore over the same
 * app-data object, which is how a backup written by one is seen by the other.
 */
using BeldaLin.Core.Tweaks;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Tweaks;

public class TweakTests
{
    private const string Profile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

    private readonly FakeRegistry _registry = new();
    private readonly FakeAppDataStore _appData = new();
    private readonly TweakDetector _detector;
    private readonly TweakUndo _undo;

    public TweakTests()
    {
        var catalogue = new TweakCatalogue();
        var undoStore = new TweakUndoStore(_appData);
        _detector = new TweakDetector(catalogue, _registry, undoStore);
        _undo = new TweakUndo(catalogue, _registry, undoStore, new FakeGameActivity(), new FakeLogSink());
    }

    private TweakStatus Status(string id) => _detector.DetectAll().Single(s => s.Definition.Id == id);

    [Fact]
    public void A_detected_tweak_reset_to_its_default_can_be_put_back_again()
    {
        _registry.SetDword("HKLM", Profile, "NetworkThrottlingIndex", -1);
        // A detected tweak can be undone even though it has no backup yet.
        Assert.True(Status("network-throttling-index") is { IsDetected: true, CanUndo: true, HasBackup: false });

        Assert.True(_undo.RestoreDefault("network-throttling-index"));
        // The default written for this value is 10. Writing it clears detection and leaves a
        // backup holding -1.
        Assert.Equal(10, _registry.GetDword("HKLM", Profile, "NetworkThrottlingIndex"));
        Assert.True(Status("network-throttling-index") is { IsDetected: false, HasBackup: true });

        // Ids match in any letter case. Putting back restores -1 and uses up the backup.
        Assert.True(_undo.PutBack("NETWORK-THROTTLING-INDEX"));
        Assert.Equal(-1, _registry.GetDword("HKLM", Profile, "NetworkThrottlingIndex"));
        Assert.True(Status("network-throttling-index") is { IsDetected: true, HasBackup: false });
    }

    [Fact]
    public void An_unreadable_undo_file_is_kept_and_no_default_is_written_without_its_backup()
    {
        // A corrupt undo file makes RestoreDefault throw before the registry is touched, and the
        // file is left as it was.
        _appData.WriteTextAtomic(TweakUndoStore.FileName, "{ not json");
        _registry.SetDword("HKLM", Profile, "NetworkThrottlingIndex", -1);
        Assert.True(Status("network-throttling-index") is { IsDetected: true, HasBackup: false });

        Assert.ThrowsAny<Exception>(() => _undo.RestoreDefault("network-throttling-index"));
        Assert.Equal(-1, _registry.GetDword("HKLM", Profile, "NetworkThrottlingIndex"));
        Assert.Equal("{ not json", _appData.ReadText(TweakUndoStore.FileName));
    }

    [Fact]
    public void Adapter_and_MMCSS_tweaks_are_found_when_set_and_gone_once_reset()
    {
        _registry.SetDword("HKLM", Interfaces + @"\{11111111-2222-3333-4444-555555555555}", "TcpAckFrequency", 1);
        // This second interface holds only an unrelated value, next to the interface that has
        // TcpAckFrequency set.
        _registry.SetDword("HKLM", Interfaces + @"\{66666666-2222-3333-4444-555555555555}", "Other", 1);
        _registry.SetDword("HKLM", Profile + @"\Tasks\Games", "Priority", 6);
        _registry.SetString("HKLM", Profile + @"\Tasks\Games", "Scheduling Category", "High");
        Assert.True(Status("tcp-ack-frequency").IsDetected);
        Assert.True(Status("mmcss-games-priority").IsDetected);

        // After the reset neither tweak is detected, even though one sits under a per-adapter key
        // and the other spans two values.
        _undo.RestoreDefault("tcp-ack-frequency");
        _undo.RestoreDefault("mmcss-games-priority");

        Assert.False(Status("tcp-ack-frequency").IsDetected);
        Assert.False(Status("mmcss-games-priority").IsDetected);
    }

    [Fact]
    public void Spectre_override_is_found_only_when_it_turns_a_protection_off()
    {
        const string memory = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
        _registry.SetDword("HKLM", memory, "FeatureSettingsOverride", 72);
        // Detection depends on the exact value: 72 is not reported, while 3 is.
        Assert.False(Status("spectre-meltdown-off").IsDetected);

        _registry.SetDword("HKLM", memory, "FeatureSettingsOverride", 3);
        Assert.True(Status("spectre-meltdown-off").IsDetected);
    }
}
