/*
 * Checks StartupAuditService against registry Run keys: listing items, and disabling and
 * re-enabling them through the StartupApproved values. It also checks the undo records kept in
 * StartupUndoStore. A fresh store over the same app-data object acts as a reload, because it reads
 * what the first store wrote.
 */
using BeldaLin.Core.Platform;
using BeldaLin.Core.Startup;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Startup;

public class StartupTests
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedRun = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    private readonly FakeRegistry _registry = new();
    private readonly FakeAppDataStore _appData = new();
    private readonly StartupAuditService _service;

    public StartupTests() =>
        _service = new StartupAuditService(new RealStartupSource(_registry, new FakeFileSystem()),
            new StartupUndoStore(_appData), new FakeGameActivity(), new FakeClock(), new FakeLogSink());

    /// <summary>
    /// Lists the items again on each call, so every check sees state read back from the registry.
    /// </summary>
    private StartupItem Item(string name) => _service.GetStartupItems().Single(i => i.Name == name);

    [Fact]
    public void Disabling_a_startup_item_and_undoing_it_restores_its_bytes()
    {
        byte[] original = { 2, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 };
        _registry.Set("HKCU", Run, "Spotify", @"""C:\Users\me\Spotify\Spotify.exe"" /background");
        _registry.Set("HKCU", ApprovedRun, "Spotify", original);

        _service.Disable(Item("Spotify"));
        Assert.False(Item("Spotify").IsEnabled);

        _service.Enable(Item("Spotify"));
        // Enable must restore exactly the bytes that were there before Disable.
        Assert.Equal(original, _registry.GetBinary("HKCU", ApprovedRun, "Spotify"));
        Assert.True(Item("Spotify").IsEnabled);
    }

    [Fact]
    public void RunOnce_entries_are_listed_but_cannot_be_toggled()
    {
        _registry.Set("HKLM", @"Software\Microsoft\Windows\CurrentVersion\RunOnce", "Setup", @"C:\setup.exe /finish");

        var item = Item("Setup");

        Assert.False(item.CanToggle);
        // The file path is split off from its arguments.
        Assert.Equal(@"C:\setup.exe", item.FilePath);
    }

    [Fact]
    public void An_undo_record_is_found_in_any_letter_case_after_a_reload()
    {
        new StartupUndoStore(_appData).RecordBeforeDisable("HKCU", ApprovedRun, "Spotify", new byte[12]);

        // Hive, key path and value name all match with letter case ignored.
        Assert.NotNull(new StartupUndoStore(_appData).Get("hkcu", ApprovedRun.ToUpperInvariant(), "spotify"));
    }
}
