/*
 * Builds a Game Mode engine wired to the real system services and hands three delegates to
 * RestoreOnly.Run, returning its exit code. The engine, the watcher PID file and the hub-running
 * check share one app-data store. Any exception during construction or the run turns into exit
 * code 1.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Audio;
using BeldaLin.Core.Display;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Protection;
using BeldaLin.Core.Watch;

namespace BeldaLin.App;

/// <summary>
/// Headless mode <c>--restore-only</c>: silently restores Game Mode on
/// uninstall. NO UI, only when Game Mode is active, fail-soft; never kills our
/// own process. MUST be called BEFORE <c>Application.Start()</c>.
/// </summary>
internal static class RestoreOnlyHost
{
    public static int Run(string[] args)
    {
        try
        {
            var store = new RealAppDataStore();
            var engine = CreateEngine(store);
            var watcherPidFile = new WatchPidFile(store, new RealProcessStartTimeQuery(new RealProcessSnapshot()));
            // The engine is queried and switched off only when RestoreOnly invokes these lambdas,
            // not while the arguments are built.
            return RestoreOnly.Run(
                isGameModeOn: () => engine.IsActive,
                turnOffForUninstall: () => engine.TurnOffForUninstall(),
                isOtherHubRunning: () => HubRunningDetector.IsInstalledHubRunning(watcherPidFile.ReadLivePid())).ExitCode;
        }
        catch
        {
            // Fail-soft: the uninstaller must never be blocked.
            return 1;
        }
    }

    private static GameModeEngine CreateEngine(RealAppDataStore store)
    {
        var fs = new RealFileSystem();
        var registry = new RealRegistry();
        var locator = new GameLibraryLocator(fs, registry, new RealSpecialFolders());
        int ownPid = Environment.ProcessId;
        // The own and parent process IDs both go into every ProtectionPolicy built below.
        int parentPid = ProcessHelper.GetParentProcessId(ownPid);
        // This is a factory, so each call scans the library folders again. RealProcessControl gets
        // a single policy built here, while the engine keeps the factory.
        Func<ProtectionPolicy> policy = () => new ProtectionPolicy(locator.FindLibraryFolders(), ownPid, parentPid);
        var engine = new GameModeEngine(
            new RealProcessLister(),
            new RealServiceQuery(),
            new RealServiceControl(),
            new RealProcessControl(policy()),
            new RealPowerControl(),
            new RealProcessStarter(),
            store,
            new RealClock(),
            new RealLogSink(),
            policy,
            displayControl: new RealDisplayControl(),
            processSnapshot: new RealProcessSnapshot(),
            timerResolution: new RealTimerResolution(),
            registry: new RealRegistry(),
            powerSettings: new RealPowerSettings());
        // The third argument is a delegate that always returns null.
        engine.ConfigureAudio(new RealAudioDefaults(), new RealAudioLevels(), () => null);
        return engine;
    }
}
