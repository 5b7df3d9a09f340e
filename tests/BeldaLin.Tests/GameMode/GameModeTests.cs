/*
 * Runs the Game Mode engine against in-memory fakes and checks the fake machine state it leaves
 * behind. Rig builds one set of fakes and passes the same instances both to the engine and to the
 * views of them (lister, service query, power settings), so the asserts read what the engine
 * changed. The tests turn Game Mode on and off, crash and restart it, drive auto mode through
 * watcher polls, and call the uninstaller path. The last test builds a config from editor rows
 * without a Rig.
 */
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Games;
using BeldaLin.Core.Lab;
using BeldaLin.Core.Protection;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.GameMode;

/// <summary>The engine over fakes of the machine, wired as App/AppServices.cs wires it.</summary>
internal sealed class Rig : IDisposable
{
    /// <summary>
    /// These are paths the tests use for non-game apps; they are not files on disk.
    /// </summary>
    public const string Chat = @"C:\Apps\Chat\chat.exe", Sync = @"C:\Apps\Sync\sync.exe", Web = @"C:\Apps\Web\web.exe";
    /// <summary>
    /// The constructor registers Hero as a user game; HeroHelper is in the same folder and is
    /// started as its child in the tests.
    /// </summary>
    public const string Hero = @"C:\Games\Hero\hero.exe", HeroHelper = @"C:\Games\Hero\helper.exe";

    /// <summary>
    /// The fakes are public so tests can seed and inspect the same instances the engine uses.
    /// </summary>
    public FakeAppDataStore Store { get; } = new();
    public FakeClock Clock { get; } = new();
    public FakeLogSink Log { get; } = new();
    public FakeRegistry Registry { get; } = new();
    public FakeFileSystem FileSystem { get; } = new();
    public FakeProcessControl Processes { get; } = new();
    public FakeProcessSnapshot Snapshot { get; } = new();
    public FakeServiceControl Services { get; } = new();
    /// <summary>
    /// Set in the constructor because it needs Services; its running flags follow that fake.
    /// </summary>
    public FakeServiceQuery ServiceQuery { get; }
    public FakePowerControl Power { get; } = new();
    public FakeTimerResolution Timer { get; } = new();
    public FakeProcessStarter Starter { get; } = new();
    public GameExeIndex GameIndex { get; }
    public GameWatcher Watcher { get; }
    public GameGuard Guard { get; }
    /// <summary>
    /// Crash replaces the engine, so tests read rig.Engine after a crash rather than keep an older
    /// reference.
    /// </summary>
    public GameModeEngine Engine { get; private set; }
    public GameLibraryLocator Locator { get; }
    /// <summary>
    /// Kept so the engine built after a crash uses the same enforcer interval.
    /// </summary>
    private readonly TimeSpan _enforcerInterval;

    /// <param name="enforcerInterval">How often the engine's cage enforcer runs; an hour keeps it out of the way.</param>
    public Rig(TimeSpan? enforcerInterval = null)
    {
        // With the one-hour default, the enforcer's first pass falls long after any test ends
        // unless the test passes a short interval.
        _enforcerInterval = enforcerInterval ?? TimeSpan.FromHours(1);
        ServiceQuery = new FakeServiceQuery(Services);
        // Each constructor takes objects built on earlier lines, so this order has to hold.
        Locator = new GameLibraryLocator(FileSystem, Registry);
        GameIndex = new GameExeIndex(FileSystem, Locator, Store);
        // Auto mode, the guard and the protection policy can only find the game because Hero is
        // registered here.
        GameIndex.AddUserGame(Hero);
        Watcher = new GameWatcher(Snapshot, GameIndex, Clock);
        Guard = new GameGuard(Snapshot, GameIndex, Watcher);
        Engine = NewEngine();
    }

    /// <summary>
    /// The engine shares FakeProcessControl with the lister and FakePowerControl with
    /// FakePowerSettings, so both views see the same changes.
    /// </summary>
    private GameModeEngine NewEngine() => new(new FakeProcessLister(Processes), ServiceQuery, Services, Processes,
        Power, Starter, Store, Clock, Log,
        policyFactory: () =>
        {
            // The lambda builds a new policy each time the engine calls it, using the library
            // folders and game exe names current at that moment.
            var policy = new ProtectionPolicy(Locator.FindLibraryFolders(), 9000, 9001);
            policy.SetGameExeNames(GameIndex.ExeNames);
            return policy;
        },
        enforcerInterval: _enforcerInterval, gameGuard: Guard, gameExeIndex: GameIndex, processSnapshot: Snapshot,
        gameWatcher: Watcher, timerResolution: Timer, registry: Registry, powerSettings: new FakePowerSettings(Power));

    /// <summary>The program ends without turning Game Mode off and starts again.</summary>
    public void Crash()
    {
        // The old engine is disposed without TurnOff, so its restore record stays in the shared
        // store.
        Engine.Dispose();
        // Timer requests end with the program, so the held ones are cleared before the new engine
        // starts.
        Timer.Held.Clear();
        // The new engine reuses every fake and the store, so CheckForLeftover finds the earlier
        // state.
        Engine = NewEngine();
    }

    /// <summary>
    /// Adds the process both to FakeProcessControl (used by the engine) and to FakeProcessSnapshot
    /// (used by the watcher and guard) with the same start time.
    /// </summary>
    public void Proc(int pid, string path, int parentPid = 1, string publisher = "Vendor")
    {
        var p = Processes.Add(pid, path, parentPid, publisher);
        Snapshot.Processes.Add(new(pid, parentPid, p.Row.Name, p.Row.StartTime));
    }

    /// <summary>
    /// Marks the services as installed and running at the same time.
    /// </summary>
    public void RunServices(params string[] names)
    {
        ServiceQuery.Installed.AddRange(names);
        Services.Running.UnionWith(names);
    }

    /// <summary>
    /// Reads the Windows Game Mode DWORD from the fake registry; it is null until something sets
    /// it.
    /// </summary>
    public int? WindowsGameMode => Registry.GetDword(WindowsGameModeStep.Hive, WindowsGameModeStep.Key, WindowsGameModeStep.ValueName);

    /// <summary>
    /// Sets CloseDelayMs to 0 and selects each named service; other settings keep their
    /// GameModeConfig defaults for the test to change.
    /// </summary>
    public static GameModeConfig Config(params string[] services)
    {
        var config = new GameModeConfig { CloseDelayMs = 0 };
        config.Selections.Services.AddRange(services.Select(s => new ServiceSelection { Name = s }));
        return config;
    }

    public void Dispose() => Engine.Dispose();
}

public class GameModeTests
{
    /// <summary>
    /// Builds FakePowerControl keys for the "ultimate" plan the tests switch to; PowerKey(x, true)
    /// gives "ultimate/x/AC".
    /// </summary>
    private static string PowerKey(string setting, bool ac) => FakePowerControl.Key("ultimate", setting, ac);

    /// <summary>
    /// Sets up one change of every kind, checks that TurnOn applies each one, then checks that
    /// TurnOff undoes each one.
    /// </summary>
    [Fact]
    public void Game_Mode_on_then_off_puts_services_processes_power_timer_and_Windows_Game_Mode_back()
    {
        using var rig = new Rig();
        rig.RunServices("SysMain", "Audiosrv");
        rig.Proc(20, Rig.Chat);
        rig.Proc(30, Rig.Sync);
        // A child of Sync; the asserts expect it to be frozen along with its parent.
        rig.Proc(31, @"C:\Apps\Sync\worker.exe", parentPid: 30);
        rig.Proc(40, Rig.Web);
        rig.Registry.SetDword(WindowsGameModeStep.Hive, WindowsGameModeStep.Key, WindowsGameModeStep.ValueName, 1);
        // Both preset values differ from what Game Mode writes, so the assert after TurnOff can
        // see that 1 and 10 were restored.
        rig.Power.Values[PowerKey(PowerStep.UsbSelectiveSuspend, true)] = 1;
        rig.Power.Values[PowerKey(ProcessorPowerStep.CoreParkingMinCores, false)] = 10;
        var config = Rig.Config("SysMain", "Audiosrv");
        config.CageEnabled = true;
        config.CageMask = 0xF0;
        config.SwitchPowerPlan = true;
        config.PowerPlanGuid = "ultimate";
        config.DisableWindowsGameMode = true;
        config.KeepCoresAwake = true;
        config.Selections.CloseApps.Add(new CloseAppSelection { Path = Rig.Chat, Name = "Chat", ReopenAfter = true });
        config.Selections.FreezeApps.Add(new FreezeAppSelection { Path = Rig.Sync, Name = "Sync" });
        config.Selections.CageApps.Add(new CageAppSelection { Path = Rig.Web, Name = "Web", Priority = "BelowNormal", EcoQoS = true });
        var p = rig.Processes.Procs;

        var on = rig.Engine.TurnOn(config);

        Assert.True(on.Success && rig.Engine.IsActive);
        // Only SysMain is stopped, even though both services are selected; Audiosrv is expected to
        // stay running.
        Assert.Equal(new[] { "Audiosrv" }, rig.Services.Running);
        Assert.False(p[20].Alive);
        Assert.True(p[30].Suspended && p[31].Suspended);
        Assert.Equal((0xF0L, "BelowNormal", true), (p[40].Affinity, p[40].Priority, p[40].EcoQoS));
        Assert.Equal("ultimate", rig.Power.Active);
        Assert.Equal(0u, rig.Power.Values[PowerKey(PowerStep.UsbSelectiveSuspend, true)]);
        // With KeepCoresAwake set, the DC core-parking value reads 100 while Game Mode is on.
        Assert.Equal(100u, rig.Power.Values[PowerKey(ProcessorPowerStep.CoreParkingMinCores, false)]);
        // Current is the smallest held request, so this means a request of 5000 is in force.
        Assert.Equal(5000u, rig.Timer.Current);
        Assert.Equal(0, rig.WindowsGameMode);

        var off = rig.Engine.TurnOff();

        Assert.True(off.Success);
        Assert.False(rig.Engine.IsActive);
        Assert.Contains("SysMain", rig.Services.Running);
        // Chat was closed with ReopenAfter, so TurnOff starts its path again exactly once.
        Assert.Equal(new[] { Rig.Chat }, rig.Starter.Started);
        Assert.False(p[30].Suspended || p[31].Suspended);
        // Affinity, priority and EcoQoS return to the Proc defaults 0xFF, "Normal" and false.
        Assert.Equal((0xFFL, "Normal", false), (p[40].Affinity, p[40].Priority, p[40].EcoQoS));
        // "balanced" is the fake's plan before TurnOn, so the plan switch was undone.
        Assert.Equal("balanced", rig.Power.Active);
        Assert.Equal(1u, rig.Power.Values[PowerKey(PowerStep.UsbSelectiveSuspend, true)]);
        Assert.Equal(10u, rig.Power.Values[PowerKey(ProcessorPowerStep.CoreParkingMinCores, false)]);
        // Every timer request that Game Mode held has been released.
        Assert.Empty(rig.Timer.Held);
        Assert.Equal(1, rig.WindowsGameMode);
    }

    [Fact]
    public void A_running_game_and_its_child_are_never_closed_frozen_or_caged()
    {
        using var rig = new Rig();
        // Hero is in the game index, and helper.exe is started with the game as its parent.
        rig.Proc(50, Rig.Hero);
        rig.Proc(51, Rig.HeroHelper, parentPid: 50);
        var config = Rig.Config();
        config.CageEnabled = true;
        config.CageMask = 0xF0;
        // The game and its child are placed in the close, freeze and cage lists on purpose.
        config.Selections.CloseApps.Add(new CloseAppSelection { Path = Rig.Hero });
        config.Selections.FreezeApps.Add(new FreezeAppSelection { Path = Rig.HeroHelper });
        config.Selections.CageApps.Add(new CageAppSelection { Path = Rig.HeroHelper });

        Assert.True(rig.Engine.TurnOn(config).Success);

        // Do logs before it checks, so this rules out any attempt on either PID, not only a
        // successful one.
        Assert.DoesNotContain(rig.Processes.Calls, c => c.Pid is 50 or 51);
        Assert.True(rig.Processes.Procs[50].Alive && !rig.Processes.Procs[51].Suspended);
    }

    [Fact]
    public void The_engines_cage_enforcer_cages_a_cage_app_started_later_until_Game_Mode_is_off()
    {
        // A short interval lets the background enforcer run several passes during the test.
        var interval = TimeSpan.FromMilliseconds(100);
        using var rig = new Rig(interval);
        rig.Proc(40, Rig.Web);
        var config = Rig.Config();
        config.CageEnabled = true;
        config.CageMask = 0xF0;
        config.Selections.CageApps.Add(new CageAppSelection { Path = Rig.Web });
        rig.Engine.TurnOn(config);
        // The enforcer's first pass comes one interval after Game Mode is on.
        rig.Proc(41, Rig.Web);

        // Polls for up to 5 seconds until the enforcer cages the process started after TurnOn.
        Assert.True(SpinWait.SpinUntil(() => rig.Processes.Procs[41].Affinity == 0xF0, TimeSpan.FromSeconds(5)));
        // Extra passes give the enforcer time to record PID 41 twice if it were going to.
        Thread.Sleep(interval * 3);
        // The restore record lists the two caged processes, 40 and 41, once each.
        Assert.Equal(2, rig.Engine.RestoreStore.Load()!.CagedProcesses.Count);
        Assert.True(rig.Engine.TurnOff().Success);
        // TurnOff also restores the process that the enforcer caged later.
        Assert.Equal(0xFF, rig.Processes.Procs[41].Affinity);
        // A Web process started after TurnOff stays at 0xFF, so the enforcer has stopped.
        rig.Proc(42, Rig.Web);
        Thread.Sleep(interval * 3);
        Assert.Equal(0xFF, rig.Processes.Procs[42].Affinity);
    }

    [Fact]
    public void A_leftover_state_found_at_start_is_restored_with_a_lab_flip_undone_first()
    {
        using var rig = new Rig();
        rig.RunServices("SysMain");
        rig.Proc(30, Rig.Sync);
        rig.Registry.SetDword(WindowsGameModeStep.Hive, WindowsGameModeStep.Key, WindowsGameModeStep.ValueName, 1);
        var config = Rig.Config("SysMain");
        config.DisableWindowsGameMode = true;
        config.Selections.FreezeApps.Add(new FreezeAppSelection { Path = Rig.Sync });
        // Game Mode is on with Windows Game Mode set to 0, SysMain stopped and Sync frozen.
        rig.Engine.TurnOn(config);
        // A Lab A/B run flips Windows Game Mode back on, recording the value Game Mode left.
        rig.Engine.TryMutateActiveState(s =>
        {
            // The flip records 0, the value Game Mode left, and the registry is set back to 1 as
            // the flip would set it.
            s.LabFlip = new LabFlipState { Setting = AbSetting.WindowsGameModeOff, WindowsGameModeSaved = true, WindowsGameModeOriginal = 0 };
            rig.Registry.SetDword(WindowsGameModeStep.Hive, WindowsGameModeStep.Key, WindowsGameModeStep.ValueName, 1);
            return true;
        });

        // The new engine starts with the restore record and the flip still in the store.
        rig.Crash();
        var leftover = rig.Engine.CheckForLeftover();

        // The clock never moved, so CreatedUtc equal to UtcNow shows this is the record from
        // TurnOn.
        Assert.Equal(rig.Clock.UtcNow, leftover?.CreatedUtc);
        // The leftover check resumes the frozen Sync process.
        Assert.False(rig.Processes.Procs[30].Suspended);
        // The lab flip is undone first, so Windows Game Mode goes back to 0, the value Game Mode
        // left.
        Assert.Equal(0, rig.WindowsGameMode);
        // Crash cleared Held, so this 5000 request was made again by CheckForLeftover.
        Assert.Equal(new[] { 5000u }, rig.Timer.Held);
        // The recovered record still restores SysMain and the original Windows Game Mode value 1.
        Assert.True(rig.Engine.TurnOff().Success);
        Assert.Contains("SysMain", rig.Services.Running);
        Assert.Equal(1, rig.WindowsGameMode);
        Assert.Empty(rig.Timer.Held);
    }

    [Fact]
    public void A_service_that_fails_to_start_stays_on_file_and_the_next_off_retries_it()
    {
        using var rig = new Rig();
        rig.RunServices("SysMain", "WSearch");
        rig.Engine.TurnOn(Rig.Config("SysMain", "WSearch"));
        // The start failure is added only after TurnOn, so it hits the restore of WSearch alone.
        rig.Services.FailStart.Add("WSearch");

        var first = rig.Engine.TurnOff();

        // A partial TurnOff reports the failed service by name and leaves Game Mode active, with
        // its record kept.
        Assert.False(first.Success);
        Assert.Contains(first.Failures, f => f.Contains("WSearch"));
        Assert.True(rig.Engine.IsActive);
        rig.Services.FailStart.Clear();
        // Stopping SysMain by hand shows that the second TurnOff retries only WSearch; SysMain was
        // restored the first time and is not started again.
        rig.Services.Running.Remove("SysMain");
        Assert.True(rig.Engine.TurnOff().Success);
        Assert.Equal(new[] { "WSearch" }, rig.Services.Running);
        Assert.False(rig.Engine.IsActive);
    }

    [Fact]
    public void An_unreadable_restore_file_is_set_aside_and_reported()
    {
        using var rig = new Rig();
        // Writes text that is not JSON where the engine keeps its restore file.
        rig.Store.WriteTextAtomic(RestoreStore.FileName, "{ not json");

        Assert.Null(rig.Engine.CheckForLeftover());

        Assert.False(rig.Engine.IsActive);
        // The unreadable file is logged as an error and moved aside under a name beginning
        // "restore.corrupt-".
        Assert.Contains(rig.Log.Lines, l => l.StartsWith("Error: The Game Mode restore file could not be read"));
        Assert.Contains(rig.Store.Files.Keys, k => k.StartsWith("restore.corrupt-"));
    }

    [Fact]
    public void Restore_only_gives_the_uninstaller_its_exit_codes()
    {
        using var rig = new Rig();
        rig.RunServices("SysMain");
        rig.Proc(20, Rig.Chat);
        // The three delegates report whether Game Mode is active, run the uninstall turn-off, and
        // report whether the hub is running.
        RestoreOnlyResult Run(bool hubRunning) =>
            RestoreOnly.Run(() => rig.Engine.IsActive, rig.Engine.TurnOffForUninstall, () => hubRunning);
        var config = Rig.Config("SysMain");
        config.Selections.CloseApps.Add(new CloseAppSelection { Path = Rig.Chat, ReopenAfter = true });

        // With nothing active, the result is ExitOk even while the hub runs.
        Assert.Equal(RestoreOnly.ExitOk, Run(hubRunning: true).ExitCode);
        rig.Engine.TurnOn(config);
        rig.Services.FailStart.Add("SysMain");
        // With SysMain unable to start, the result is ExitHubRunning while the hub runs and
        // ExitIncomplete once it does not.
        Assert.Equal(RestoreOnly.ExitHubRunning, Run(hubRunning: true).ExitCode);
        Assert.Equal(RestoreOnly.ExitIncomplete, Run(hubRunning: false).ExitCode);
        rig.Services.FailStart.Clear();
        // Once SysMain can start, the restore finishes and the result is ExitOk.
        Assert.Equal(RestoreOnly.ExitOk, Run(hubRunning: false).ExitCode);
        Assert.False(rig.Engine.IsActive);
        // The uninstall turn-off never reopens Chat, although its selection asks for ReopenAfter.
        Assert.Empty(rig.Starter.Started);
        // An exception from the active check gives ExitFailed.
        Assert.Equal(RestoreOnly.ExitFailed, RestoreOnly.Run(() => throw new IOException("locked"), rig.Engine.TurnOffForUninstall, () => false).ExitCode);
    }

    [Fact]
    public void Auto_Game_Mode_starts_with_a_game_and_stops_after_it()
    {
        using var rig = new Rig();
        rig.RunServices("SysMain");
        // The fallback config selects SysMain; there is no profile for Hero in this test.
        _ = new AutoGameMode(rig.Watcher, rig.Engine, new ProfileStore(rig.Store), () => Rig.Config("SysMain"), rig.Guard, rig.Log) { IsEnabled = true };
        rig.Proc(50, Rig.Hero);

        // Two polls after the game appears are enough for auto mode to turn Game Mode on.
        rig.Watcher.Poll();
        rig.Watcher.Poll();

        Assert.True(rig.Engine.StartedByAuto);
        // The fallback config stopped SysMain, the only running service.
        Assert.Empty(rig.Services.Running);
        // The game exits, but the next poll still leaves Game Mode on.
        rig.Processes.Procs[50].Alive = false;
        rig.Snapshot.Processes.Clear();
        rig.Watcher.Poll();
        Assert.True(rig.Engine.IsActive);
        // After the clock moves 60 seconds, the next poll turns Game Mode off and SysMain runs
        // again.
        rig.Clock.Advance(TimeSpan.FromSeconds(60));
        rig.Watcher.Poll();
        Assert.False(rig.Engine.IsActive);
        Assert.Contains("SysMain", rig.Services.Running);
    }

    [Fact]
    public void Auto_Game_Mode_uses_the_game_profile_and_leaves_a_Game_Mode_it_did_not_start_on()
    {
        using var rig = new Rig();
        rig.RunServices("SysMain", "WSearch");
        // The profile is saved under "Hero.exe" with WSearch selected, while the running image is
        // hero.exe.
        new ProfileStore(rig.Store).SetProfile(GameProfile.FromConfig("Hero.exe", "Hero", Rig.Config("WSearch")));
        // A new store, as after a restart, still finds the profile in another case.
        _ = new AutoGameMode(rig.Watcher, rig.Engine, new ProfileStore(rig.Store), () => Rig.Config("SysMain"), rig.Guard, rig.Log) { IsEnabled = true };
        // Each play clears the snapshot, starts Hero if asked, moves the clock two minutes and
        // polls twice.
        void Play(bool running)
        {
            rig.Snapshot.Processes.Clear();
            if (running) rig.Proc(50, Rig.Hero);
            rig.Clock.Advance(TimeSpan.FromMinutes(2));
            rig.Watcher.Poll();
            rig.Watcher.Poll();
        }

        Play(running: true);
        // Only WSearch was stopped, so auto mode used the profile and not the fallback config.
        Assert.Equal(new[] { "SysMain" }, rig.Services.Running);
        Play(running: false);
        // Game Mode is turned on by hand while no game runs.
        rig.Engine.TurnOn(Rig.Config());
        Play(running: true);
        Play(running: false);

        // Auto mode leaves on the Game Mode it did not start, even after the game comes and goes.
        Assert.True(rig.Engine.IsActive);
    }

    [Fact]
    public void The_editor_rows_become_a_config_without_unticked_locked_or_protected_rows()
    {
        // No library folders are given; Hero is protected only through its exe name.
        var policy = new ProtectionPolicy(Array.Empty<string>(), 9000, 9001);
        policy.SetGameExeNames(new[] { "hero.exe" });
        // Linux paths, so that System.IO.Path finds the file names here.
        const string web = "/apps/web.exe", chat = "/apps/chat.exe";
        // Web has both a Cage row and a Close row; Sync is locked; Hero is a protected game; Notes
        // is unticked.
        var rows = new[]
        {
            new OtherAppRowInput(true, "Web", web, "Cage", Priority: "idle"),
            new OtherAppRowInput(true, "Web", web, "Close"),
            new OtherAppRowInput(true, "Chat", chat, "Close", ReopenAfter: true),
            new OtherAppRowInput(true, "Sync", "/apps/sync.exe", "Freeze", IsLocked: true),
            new OtherAppRowInput(true, "Hero", "/games/hero.exe", "Close"),
            new OtherAppRowInput(false, "Notes", "/apps/notes.exe", "Freeze"),
        };
        // Of these settings, only the 0xF0 mask and the shortcut list are checked below.
        var settings = new ConfigSettingsInput(true, 0xF0, "4-7", false, null, true, true, 500,
            new List<string> { "steam://run/1" }, true, true, false, false);

        var config = ConfigBuilder.Build(null, null, null, rows,
            new[] { new ServiceRowInput(true, "SysMain"), new ServiceRowInput(false, "WSearch") }, settings, policy);

        // Only the Cage row for Web survives, and its priority "idle" comes back as "Idle".
        Assert.Equal((web, "Idle"), (config.Selections.CageApps.Single().Path, config.Selections.CageApps.Single().Priority));
        // The Close row for Web is dropped, leaving Chat with its ReopenAfter flag.
        Assert.True(config.Selections.CloseApps.Single() is { Path: chat, ReopenAfter: true });
        // The only Freeze rows were locked (Sync) or unticked (Notes), so none remain.
        Assert.Empty(config.Selections.FreezeApps);
        // The unticked WSearch row is left out.
        Assert.Equal("SysMain", config.Selections.Services.Single().Name);
        Assert.Equal((0xF0UL, "steam://run/1"), (config.CageMask, config.ShortcutsToOpen.Single()));
    }
}
