/*
 * Runs one full ScanService pass over a rigged set of processes and services. It checks how each
 * one is sorted into the kill, affinity-cage, suspend, protected and service-stop lists. The Rig
 * supplies the registry, file system, game index, snapshot, watcher and guard the service shares,
 * so game detection and protection come from the state the test sets up.
 */
using BeldaLin.Core.Scan;
using BeldaLin.Tests.Fakes;
using BeldaLin.Tests.GameMode;
using Xunit;

namespace BeldaLin.Tests.Scan;

public class ScanServiceTests
{
    [Fact]
    public void The_scan_offers_catalogued_apps_and_safe_services_but_never_a_game_or_a_protected_process()
    {
        using var rig = new Rig();   // the hero game is in its index
        rig.RunServices("SysMain", "Audiosrv");
        rig.ServiceQuery.Installed.Add("Fax");
        // Only pid 20 is expected in the kill list and only pid 21 in the affinity-cage list. Pid
        // 22 has pid 21's publisher, yet it is expected in neither list.
        rig.Proc(20, @"C:\Apps\Dropbox\Dropbox.exe", publisher: "Dropbox, Inc.");
        rig.Proc(21, @"C:\Apps\Chrome\chrome.exe", publisher: "Google LLC");
        rig.Proc(22, @"C:\Apps\Google\GoogleUpdate.exe", publisher: "Google LLC");   // a vendor's other exe
        rig.Proc(50, Rig.Hero);
        rig.Proc(51, @"C:\Games\Hero\Spotify.exe", parentPid: 50);   // a running game's child
        rig.Proc(70, @"C:\Apps\Discord\Discord.exe");
        rig.Proc(71, @"C:\Apps\Discord\Slack.exe", parentPid: 70);   // a protected app's child

        // Built as AppServices builds it.
        var scan = new ScanService(new FakeCpuTopologyReader(), new FakeProcessLister(rig.Processes), rig.ServiceQuery,
            new FakePowerQuery(), new FakePowerSettingsQuery(), rig.Registry, rig.FileSystem, knownAppsCatalogue: null, safeServicesCatalogue: null,
            gameLibraryLocator: rig.Locator, ownPid: 9000, parentPid: 9001, gameExeIndex: rig.GameIndex, processSnapshot: rig.Snapshot,
            gameWatcher: rig.Watcher, gameGuard: rig.Guard, healthProbe: new FakeSystemHealthProbe());

        var result = scan.Run();

        Assert.Equal(new[] { "Dropbox.exe" }, result.KillList.Select(p => p.ProcessName));
        Assert.Equal(new[] { "chrome.exe" }, result.AffinityCageList.Select(p => p.ProcessName));
        Assert.Empty(result.SuspendList);
        var leftAlone = result.ProtectedList.ToDictionary(p => p.Name, p => p.Reason);
        Assert.Equal("Game process or child process is protected.", leftAlone["hero.exe"]);
        Assert.Equal("Game process or child process is protected.", leftAlone["Spotify.exe"]);
        // A child of a protected app is also protected, and its reason names the parent's exe.
        Assert.Equal("Started by a protected app (Discord.exe)", leftAlone["Slack.exe"]);
        Assert.Contains("Discord.exe", leftAlone.Keys);
        // The running SysMain and Audiosrv come back in this order, and only Audiosrv is locked.
        // Fax, which is only installed, is not in the list.
        Assert.Equal(new[] { ("Audiosrv", true), ("SysMain", false) },
            result.ServiceStopList.Select(s => (s.ServiceName, s.IsLocked)));
    }
}
