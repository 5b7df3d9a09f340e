/*
 * Detects gaming-tool shortcuts from the App Paths registry key and the Start Menu index, stores
 * the user's edits through ShortcutStore, then merges both and checks the result. The config is
 * saved and loaded again, so custom items, hidden ids and open-with-Game-Mode flags must survive
 * that round trip before Merge applies them.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Shortcuts;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Shortcuts;

public class ShortcutTests
{
    [Fact]
    public void Custom_and_detected_shortcuts_merge_and_remember_open_with_Game_Mode()
    {
        var registry = new FakeRegistry();
        var files = new FakeFileSystem();
        var startMenu = new FakeStartMenuIndex();
        registry.Set("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\obs64.exe", "", @"D:\OBS\obs64.exe");
        files.AddFile(@"D:\OBS\obs64.exe");
        startMenu.Entries.Add(new StartMenuEntry("MSI Afterburner", @"C:\Start\MSI Afterburner.lnk"));
        var detector = new ShortcutDetector(files, registry, startMenu);
        var store = new ShortcutStore(new FakeAppDataStore());

        var config = store.Load();
        config.CustomShortcuts.Add(new ShortcutItem { Id = "wiki", Name = "Wiki", Category = "Windows", Target = "https://example.org", IsCustom = true });
        config.HiddenCatalogueIds.Add("task-manager");
        // The key is upper case, while the detected item's id is obs-studio. The test therefore
        // expects the flag to match ids in any letter case.
        config.OpenWithGameMode["OBS-STUDIO"] = true;
        store.Save(config);

        var merged = ShortcutStore.Merge(detector.Detect(new GamingToolsCatalogue().Tools), store.Load());

        var obs = merged.Single(s => s.Id == "obs-studio");
        Assert.Equal(@"D:\OBS\obs64.exe", obs.Target);
        Assert.True(obs.OpenWithGameMode);
        Assert.Equal(@"C:\Start\MSI Afterburner.lnk", merged.Single(s => s.Id == "msi-afterburner").Target);
        Assert.True(merged.Single(s => s.Id == "wiki").IsCustom);
        // task-manager is dropped because the saved config hides it, even though the catalogue
        // lists it.
        Assert.DoesNotContain(merged, s => s.Id is "task-manager" or "nvidia-app");
    }
}
