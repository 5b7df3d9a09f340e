using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta;
using BeldaLin.Core.Protection;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Beta;

public class FocusLockTests
{
    private const int OwnPid = 1000, GamePid = 2000, UpdaterPid = 3000;
    private static readonly nint Game = 11, Updater = 22;

    private readonly FakeForegroundHook _hook = new();
    private readonly FakeFocusWindowApi _api = new();
    private readonly FocusLockService _focus;

    public FocusLockTests()
    {
        _api.Windows[Game] = (GamePid, "UnityWndClass");
        _api.Windows[Updater] = (UpdaterPid, "#32770");
        var processes = new FakeProcessControl();
        processes.Add(GamePid, @"C:\Apps\game.exe");
        processes.Add(UpdaterPid, @"C:\Apps\updater.exe");
        var lister = new FakeProcessLister(processes);
        _focus = new FocusLockService(_hook, _api, lister, new ProtectionPolicy(Array.Empty<string>(), OwnPid, 0),
            new FakeClock(), OwnPid, new FakeLogSink(), sampleIntervalMs: 0, limiter: new SnapBackLimiter(maxSnaps: 1));
        Assert.True(_focus.Enable(Game));
    }

    [Fact]
    public void Snaps_a_stray_window_back_once_then_gives_up_on_it()
    {
        _hook.Fire(Updater);
        _hook.Fire(Updater);

        Assert.Equal(new[] { Game }, _api.Foregrounded);
        Assert.Equal(new[] { "Snapped back", "Gave up" }, _focus.Events.Skip(1).Select(e => e.Action));
    }

    [Fact]
    public void Leaves_a_window_the_player_chose()
    {
        _api.Keys = FocusKeys.Alt | FocusKeys.Tab;
        _hook.Fire(Updater);

        Assert.Empty(_api.Foregrounded);
        Assert.Equal(("Allowed", "PlayerKeys"), (_focus.Events[^1].Action, _focus.Events[^1].Detail));
    }

    [Fact]
    public void Rules_allow_the_games_own_minimized_shell_and_protected_windows()
    {
        var stray = new FocusInput(Game, Updater, true, false, false, GamePid, UpdaterPid, OwnPid, "updater.exe", false, "#32770");

        Assert.Equal(FocusAction.SnapBack, FocusRules.Decide(stray).Action);
        Assert.Equal(FocusReason.GameProcess, FocusRules.Decide(stray with { ForegroundPid = GamePid }).Reason);
        Assert.Equal(FocusReason.GameMinimized, FocusRules.Decide(stray with { GameMinimized = true }).Reason);
        Assert.Equal(FocusReason.ShellWindow, FocusRules.Decide(stray with { WindowClass = "Shell_TrayWnd" }).Reason);
        Assert.Equal(FocusReason.ProtectedApp, FocusRules.Decide(stray with { ProcessIsProtected = true }).Reason);
    }
}
