/*
 * Tests that OverlayDetector combines the process list, a registry DWORD and settings files in app
 * folders into one entry per overlay. Each entry has a running flag and an enabled state of Yes,
 * No or Unknown.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Overlays;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Overlays;

public class OverlayDetectorTests
{
    [Fact]
    public void The_overlay_check_reports_what_it_reads_from_the_apps_settings_and_processes()
    {
        var processes = new FakeProcessSnapshot();
        processes.Processes.Add(new ProcSnap(10, 1, "steam.exe"));
        processes.Processes.Add(new ProcSnap(11, 1, "RTSS.exe"));
        var registry = new FakeRegistry();
        registry.Set("HKCU", @"Software\Valve\Steam", "SteamPath", @"C:\Steam");
        registry.SetDword("HKCU", @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 1);
        var fs = new FakeFileSystem();
        // The user folder under userdata is found without being named, and EnableOverlay "0" gives
        // No even though the process is running.
        fs.AddFile(@"C:\Steam\userdata\77\config\localconfig.vdf", "\"InGameOverlay\" { \"EnableOverlay\"  \"0\" }");
        // The path is built from the real ApplicationData folder, so the detector has to build the
        // same path to find this file.
        fs.AddFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "discord", "settings.json"),
            "{ \"overlay\": { \"enabled\": true } }");

        var found = new OverlayDetector(processes, registry, fs).DetectAll().ToDictionary(o => o.Name);

        Assert.Equal((true, OverlayEnabledState.No), (found["Steam Overlay"].IsRunning, found["Steam Overlay"].EnabledState));
        Assert.Equal(OverlayEnabledState.Yes, found["Xbox Game Bar"].EnabledState);
        // The settings file marks it enabled, but it is not running because no matching process
        // was added.
        Assert.Equal((false, OverlayEnabledState.Yes), (found["Discord In-Game Overlay"].IsRunning, found["Discord In-Game Overlay"].EnabledState));
        Assert.True(found["RivaTuner Statistics Server (RTSS)"].IsRunning);
        // With nothing about this overlay in the fakes, its state is Unknown rather than No.
        Assert.Equal(OverlayEnabledState.Unknown, found["NVIDIA In-Game Overlay"].EnabledState);
    }
}
