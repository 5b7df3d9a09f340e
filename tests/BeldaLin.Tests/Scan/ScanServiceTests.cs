using BeldaLin.Core.Games;
using BeldaLin.Core.Protection;
using BeldaLin.Core.Scan;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Scan;

public class ScanServiceTests
{
    [Fact]
    public void The_scan_offers_catalogued_apps_and_safe_services_but_never_a_game_or_a_protected_process()
    {
        var fs = new FakeFileSystem();
        var registry = new FakeRegistry();
        var snapshot = new FakeProcessSnapshot();
        var processes = new FakeProcessControl();
        var services = new FakeServiceControl();
        var serviceQuery = new FakeServiceQuery(services) { Installed = { "SysMain", "Audiosrv", "Fax" } };
        services.Running.UnionWith(new[] { "SysMain", "Audiosrv" });
        void Proc(int pid, string path, int parent = 1) =>
            snapshot.Processes.Add(new(pid, parent, processes.Add(pid, path, parent).Row.Name, processes.Procs[pid].Row.StartTime));
        Proc(20, @"C:\Apps\Dropbox\Dropbox.exe");
        Proc(21, @"C:\Apps\Chrome\chrome.exe");
        Proc(50, @"C:\Games\Hero\hero.exe");
        Proc(51, @"C:\Games\Hero\Spotify.exe", parent: 50);   // a running game's child
        Proc(70, @"C:\Apps\Discord\Discord.exe");
        Proc(71, @"C:\Apps\Discord\Slack.exe", parent: 70);   // a protected app's child

        // Built as AppServices builds it.
        var locator = new GameLibraryLocator(fs, registry);
        var index = new GameExeIndex(fs, locator, new FakeAppDataStore());
        index.AddUserGame(@"C:\Games\Hero\hero.exe");
        var watcher = new GameWatcher(snapshot, index, new FakeClock());
        var scan = new ScanService(new FakeCpuTopologyReader(), new FakeProcessLister(processes), serviceQuery,
            new FakePowerQuery(), new FakePowerSettingsQuery(), registry, fs, knownAppsCatalogue: null, safeServicesCatalogue: null,
            gameLibraryLocator: locator, ownPid: 9000, parentPid: 9001, gameExeIndex: index, processSnapshot: snapshot,
            gameWatcher: watcher, gameGuard: new GameGuard(snapshot, index, watcher), healthProbe: new FakeSystemHealthProbe());

        var result = scan.Run();

        Assert.Equal(new[] { "Dropbox.exe" }, result.KillList.Select(p => p.ProcessName));
        Assert.Equal(new[] { "chrome.exe" }, result.AffinityCageList.Select(p => p.ProcessName));
        Assert.Empty(result.SuspendList);
        var leftAlone = result.ProtectedList.ToDictionary(p => p.Name, p => p.Reason);
        Assert.Equal("Game process or child process is protected.", leftAlone["hero.exe"]);
        Assert.Equal("Game process or child process is protected.", leftAlone["Spotify.exe"]);
        Assert.Equal("Started by a protected app (Discord.exe)", leftAlone["Slack.exe"]);
        Assert.Contains("Discord.exe", leftAlone.Keys);
        Assert.Equal(new[] { ("Audiosrv", true), ("SysMain", false) },
            result.ServiceStopList.Select(s => (s.ServiceName, s.IsLocked)));
    }
}
