using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using BeldaLin.App.Audio;
using BeldaLin.App.ViewModels;
using BeldaLin.App.Views;
using BeldaLin.Core.Companion.PlayLinks;
using BeldaLin.Core.Sleep;
using System;
using System.Threading.Tasks;

namespace BeldaLin.App
{
    public partial class MainWindow
    {
        private MainViewModel? _tourVm;
        private TutorialStep? _tourStep;
        private bool _tourOpenedMonitor;
        private bool _tourCloseWhenSettled;
        private bool _tourRendering;
        private bool _isClosingAfterRestore;
        private GameStartPopup? _popup;
        private TrayController? _tray;
        private RoomView? _room;
        private int _mainContentIndex = -1;
        private int _sidebarIndex = -1;

        /// <summary>
        /// Subscribes to the VM's tutorial step flow. Called once at startup,
        /// injected or not, so tours work without any engine setup.
        /// </summary>
        private void InitTutorial(MainViewModel vm)
        {
            _tourVm = vm;
            vm.Tutorial.StepChanged += (_, e) => EnterTutorialStep(e.Step);
            vm.Tutorial.Closed += (_, _) => LeaveTutorial();
        }

        private void SetTourRendering(bool on)
        {
            // The guard keeps OnTourRendering from being added to CompositionTarget.Rendering
            // twice, which would make it run twice per frame.
            if (on == _tourRendering) return;
            _tourRendering = on;
            if (on) CompositionTarget.Rendering += OnTourRendering;
            else CompositionTarget.Rendering -= OnTourRendering;
        }

        /// <summary>
        /// Ticks the highlight while the monitor camera is zooming, so the
        /// ring glides along the flying camera.
        /// </summary>
        private void OnTourRendering(object? sender, EventArgs e) => SyncTutorial();

        private void EnterTutorialStep(TutorialStep step)
        {
            _tourStep = step;
            // Rendering ticks start at once, so the ring follows the camera during a zoom.
            SetTourRendering(true);
            TourOverlay.SetSpot(null);

            if (_room != null)
            {
                _room.FinishIntroNow();
                _room.ShowPcTip(step.Target == TutorialTarget.Case);

                // Zoom only when the step moves the camera into or out of the
                // monitor; otherwise the step settles straight away.
                if (_room.IsZoomed != step.InsideMonitor)
                {
                    // IsBusy hides the ring while the camera flies, and SyncTutorial does not draw
                    // on a stale target. It is set back to false only in SettleTutorialStep.
                    _tourVm!.Tutorial.IsBusy = true;
                    _room.CameraSettled += SettleOnce;
                    if (step.InsideMonitor)
                    {
                        _tourOpenedMonitor = true;
                        _room.OpenPage("Dashboard", SystemParameters.ClientAreaAnimation);
                    }
                    else
                    {
                        _room.CloseMonitor();
                    }
                    // The step settles later, from SettleOnce, once the camera has landed.
                    return;
                }
            }
            else
            {
                NavigateToPage("Dashboard");
            }

            SettleTutorialStep(step);

            // Fires once when the camera settles, then unsubscribes.
            void SettleOnce(object? s, EventArgs a)
            {
                _room!.CameraSettled -= SettleOnce;
                // The step is skipped if the tour has closed or moved on to another step during
                // the flight. Otherwise an old step would settle over the current one.
                if (_tourVm!.Tutorial.IsVisible && _tourStep == step)
                    SettleTutorialStep(step);
            }
        }

        private void SettleTutorialStep(TutorialStep step)
        {
            _tourVm!.Tutorial.IsBusy = false;
            // Layout runs before BringIntoView so the target has real bounds. It runs again after,
            // so the scroll offset is applied before the ring is measured.
            UpdateLayout();
            FindTourElement(step.Target)?.BringIntoView();  // inside sheets this scrolls the panel
            UpdateLayout();
            SyncTutorial();
            TourOverlay.FocusPrimary();
        }

        /// <summary>
        /// Tears the tutorial's camera work down and resets the room. If the
        /// tour opened the monitor and the camera is still flying, the zoom-out
        /// is queued rather than cutting the transition short.
        /// </summary>
        private void LeaveTutorial()
        {
            SetTourRendering(false);
            TourOverlay.SetSpot(null);
            _tourStep = null;
            _room?.ShowPcTip(false);

            // The monitor is closed only if the tour opened it. A monitor the user opened stays
            // zoomed when the tour ends.
            if (_room is { IsZoomed: true } r && _tourOpenedMonitor)
            {
                if (r.IsBusy)
                {
                    // While the camera is still moving, the close waits for CameraSettled rather
                    // than interrupting the zoom.
                    _tourCloseWhenSettled = true;
                    r.CameraSettled += CloseWhenSettled;
                }
                else r.CloseMonitor();
            }
            _tourOpenedMonitor = false;
        }

        private void CloseWhenSettled(object? sender, EventArgs e)
        {
            // The handler unsubscribes first, so it fires at most once per queued close.
            if (_room != null) _room.CameraSettled -= CloseWhenSettled;
            if (!_tourCloseWhenSettled) return;
            _tourCloseWhenSettled = false;
            // The monitor is left open if a new tour became visible in the meantime, or if the
            // camera is busy again.
            if (_room is { IsZoomed: true, IsBusy: false } r && _tourVm?.Tutorial.IsVisible != true)
                r.CloseMonitor();
        }

        /// <summary>
        /// The element each tutorial target points at. The sidebar, top bar
        /// and actions live here in the shell; the other targets go through
        /// the room.
        /// </summary>
        private FrameworkElement? FindTourElement(TutorialTarget target) => target switch
        {
            TutorialTarget.Center => null,  // no ring: the two cards speak for themselves
            TutorialTarget.Sidebar => SidebarPanel,
            TutorialTarget.Actions => TourActions,
            TutorialTarget.ScanButton => TourScanButton,
            TutorialTarget.SettingsNav => NavSettings,
            _ => _room?.TourElement(target),
        };

        /// <summary>
        /// Repositions the tutorial's highlight and card over whatever it
        /// points at, in overlay coordinates. Cheap; called from the
        /// Rendering tick while the tour is up and directly by
        /// SettleTutorialStep.
        /// </summary>
        public void SyncTutorial()
        {
            var step = _tourStep;
            if (step == null || _tourVm?.Tutorial.IsVisible != true || _tourVm.Tutorial.IsBusy)
            {
                // Mid-flight between steps: hide the stale ring rather than
                // freezing it on the old target until the next one arrives.
                if (_tourVm?.Tutorial.IsBusy == true) TourOverlay.SetSpot(null);
                return;
            }

            var el = FindTourElement(step.Target);
            Rect? onMonitor = null;
            // Zero-size, hidden or detached elements give no ring. TransformToVisual needs a
            // shared visual ancestor, and the catch covers the moment an element is being
            // reparented.
            if (el != null && el.IsVisible && el.ActualWidth > 0 && el.ActualHeight > 0
                && TourOverlay.IsVisible && el.IsDescendantOf(this))
            {
                try
                {
                    onMonitor = el.TransformToVisual(TourOverlay)
                                  .TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight));
                }
                catch (InvalidOperationException) { onMonitor = null; }
            }
            TourOverlay.SetSpot(onMonitor);
        }

        /// <summary>The subscribers added to the most recent Build, for verification.</summary>
        public IReadOnlyList<string> SleepSubscribers => _sleepRegistry?.Names ?? Array.Empty<string>();

        private SleepState _sleep = default;
        private SleepRegistry? _sleepRegistry;
        private readonly bool _viewModelInjected;

        /// <summary>Whether the window is actually on screen and not minimized.</summary>
        private bool WindowShown => IsVisible && WindowState != WindowState.Minimized;

        /// <summary>
        /// Applies the current sleep state and window visibility to the room:
        /// its animations run only while the window is shown and no game is
        /// running, and it shows its resting state during a game.
        /// </summary>
        private void ApplyRoomSleep(bool animate)
        {
            if (_room == null) return;

            // Decorative animations stop while the window is hidden or a game
            // is running.
            bool animations = WindowShown && !_sleep.Asleep;
            // Both the window state and the sleep state are checked here, because this method is
            // called both by the sleep registry and by visibility changes.
            _room.SetAnimationsEnabled(animations);
            _room.SetResting(_sleep.Asleep, _sleep.GameName, animate && WindowShown);
        }

        private void BuildSleepWiring(MainViewModel vm)
        {
            var targets = new SleepTargets(
                _ => ApplyRoomSleep(animate: true),
                s =>
                {
                    if (HeroRig != null) HeroRig.AnimationsEnabled = WindowShown && !s.Asleep;
                },
                s => PageAldaBexNews.WindowHidden = !WindowShown || s.Asleep,
                s => vm.RestMonitor(s.Asleep),
                s => vm.RestRing(s.Asleep),
                s => vm.BetaLabVm.SetResting(s.Asleep),
                s => GameModeSounds.Suspended = s.Asleep,
                new RealHubProcessTuning());

            _sleepRegistry = SleepWiring.Build(targets);

            var sleepService = vm.AppServices.GamingSleep;
            // Confirmations can arrive from different threads and resolve out
            // of order; the sequencer drops any that don't strictly advance,
            // so the UI only ever moves forward.
            var sequencer = new SleepStateSequencer();
            // Changed may be raised off the UI thread, so each state is marshalled to the
            // dispatcher before it touches any view. Sequencing happens there too, so the check
            // and the apply run on one thread.
            sleepService.Changed += state => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!sequencer.TryAccept(state)) return;
                _sleep = state;
                _sleepRegistry?.Apply(state);
            }));
            sleepService.Start();

            // On close the sleep service stops and rest priority is cleared, so the process does
            // not stay lowered after the window goes away.
            Closed += (_, _) =>
            {
                sleepService.Stop();
                targets.Tuning.SetRestPriority(false);
            };
        }

        /// <summary>
        /// Swaps the hub between its classic page layout and the 3D room.
        /// The sidebar and the main content are taken out of the layout grid
        /// and handed to the room, and put back in their old places when the
        /// room goes away.
        /// </summary>
        public void ApplyRoomMode(bool on)
        {
            // The call does nothing when the room is already in the requested state. This keeps a
            // repeated PropertyChanged from building a second room.
            if (on == (_room != null)) return;

            if (on)
            {
                // The indices are captured before removal, so the two panels can go back into
                // their original slots later.
                _sidebarIndex = RootGrid.Children.IndexOf(SidebarPanel);
                _mainContentIndex = RootGrid.Children.IndexOf(MainContent);
                // Pulled out of the grid before anything adopts them, so neither
                // gets drawn in both places during the hand-over.
                RootGrid.Children.Remove(SidebarPanel);
                RootGrid.Children.Remove(MainContent);

                _room = new RoomView();
                Grid.SetColumnSpan(_room, 2);
                _room.PageRequested += (_, a) => NavigateToPage(a.PageName);
                _room.SetAppContent(SidebarPanel, MainContent);
                // The news page holds its ticker except while the monitor
                // screen is open.
                PageAldaBexNews.Hold = true;
                _room.ScreenOpened += (_, _) => PageAldaBexNews.Hold = false;
                _room.ScreenClosing += (_, _) => PageAldaBexNews.Hold = true;

                // The room takes the lower of the two old slots so it keeps their place in
                // z-order. For example, with indices 0 and 1 the room goes in at 0. Math.Max
                // guards the -1 that IndexOf returns when a panel is absent.
                RootGrid.Children.Insert(Math.Max(0,
                    Math.Min(_sidebarIndex, _mainContentIndex)), _room);
                // Passing animate false makes the room start in its resting or awake state without
                // a transition.
                ApplyRoomSleep(animate: false);  // build in the right state rather than fade to it
                return;
            }

            // _room is cleared before the panels are handed back, so the null checks elsewhere
            // treat the room as gone during the swap.
            var room = _room!;
            _room = null;
            PageAldaBexNews.Hold = false;
            // The room must release the panels before they are reinserted, because a WPF element
            // can have only one parent.
            room.SetAppContent(null, null);
            RootGrid.Children.Remove(room);
            // Each index is clamped to the current count, so a grid that has shrunk since removal
            // cannot make Insert throw.
            RootGrid.Children.Insert(Math.Min(_sidebarIndex, RootGrid.Children.Count), SidebarPanel);
            RootGrid.Children.Insert(Math.Min(_mainContentIndex, RootGrid.Children.Count), MainContent);
            // Back in the classic layout, start from the dashboard.
            NavDashboard.IsChecked = true;
        }

        /// <summary>The room assembled at startup, or null while it's off.</summary>
        public RoomView? Room => _room;

        private void ProfileMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu is ContextMenu menu)
            {
                menu.PlacementTarget = button;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }

        public void OpenSettings()
        {
            GoTo("Settings");
            ShowAndFront();
        }

        /// <summary>Shows the window, restores it if minimized and activates it.</summary>
        public void ShowAndFront()
        {
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Handles a message passed on by a second instance of the hub. Ignored
        /// while a game is running, so the hub never jumps in front of it.
        /// </summary>
        public void HandleInstanceMessage(string message)
        {
            // Messages are ignored until services exist, and also while a game runs, so a second
            // instance cannot pull the hub in front of the game.
            if (DataContext is not MainViewModel vm || vm.AppServices == null) return;
            if (vm.AppServices.GameActivity.IsGameRunning) return;

            var command = InstanceMessageParser.Parse(message);
            switch (command.Kind)
            {
                case InstanceCommandKind.Show:
                    ShowAndFront();
                    break;
                case InstanceCommandKind.PlayLink:
                    // Outcomes not listed here leave the window where it is.
                    switch (vm.AppServices.PlayLinkHandler.Handle(command.Uri).Outcome)
                    {
                        case PlayLinkOutcome.ShowHub:
                            ShowAndFront();
                            break;
                        case PlayLinkOutcome.NotInstalled:
                        case PlayLinkOutcome.GameNotFound:
                            GoTo("Games");
                            ShowAndFront();
                            break;
                    }
                    break;
            }
        }

        private void OpenDrivers_Click(object sender, RoutedEventArgs e)
        {
            NavDrivers.IsChecked = true;
        }

        private void HeroRig_NavigateRequested(object sender, NavigateRequestedEventArgs e)
        {
            NavigateToPage(e.PageName);
        }

        /// <summary>Opens a page, on the room's monitor too when the room is up.</summary>
        public void GoTo(string pageName)
        {
            // The room's monitor opens first, and then the classic radio selection is updated. The
            // classic selection changes whether or not the room exists.
            _room?.OpenPage(pageName, SystemParameters.ClientAreaAnimation);
            NavigateToPage(pageName);
        }

        public void OpenLauncherSettings()
        {
            GoTo("Settings");
            NavSettingsLaunchers.IsChecked = true;
        }

        /// <summary>
        /// Names not listed here are ignored and the current page stays.
        /// </summary>
        public void NavigateToPage(string pageName)
        {
            switch (pageName)
            {
                case "News": NavNews.IsChecked = true; break;
                case "AldaBex News": NavAldaBexNews.IsChecked = true; break;
                case "Drivers": NavDrivers.IsChecked = true; break;
                case "Dashboard": NavDashboard.IsChecked = true; break;
                case "Games": NavGames.IsChecked = true; break;
                case "Settings": NavSettings.IsChecked = true; break;
                case "Background cage": NavBackgroundCage.IsChecked = true; break;
                case "Performance": NavPerformance.IsChecked = true; break;
                case "Display": NavDisplay.IsChecked = true; break;
                case "Startup": NavStartup.IsChecked = true; break;
                case "Cleaner": NavCleaner.IsChecked = true; break;
                case "System health": NavSystemHealth.IsChecked = true; break;
            }
        }

        public MainWindow() : this(null) { }

        public MainWindow(MainViewModel? injected)
        {
            InitializeComponent();

            _viewModelInjected = injected != null;
            var vm = injected ?? new MainViewModel(false, null);
            DataContext = vm;
            InitTutorial(vm);
            vm.PropertyChanged += (_, a) =>
            {
                if (a.PropertyName == nameof(MainViewModel.RoomViewBeta))
                    ApplyRoomMode(vm.RoomViewBeta);
                // Keep AldaBex News in step with Game Mode.
                if (a.PropertyName == nameof(MainViewModel.IsGameModeOn))
                    PageAldaBexNews.GameModeOn = vm.IsGameModeOn;
            };
            // Initial state; later changes arrive through PropertyChanged above.
            PageAldaBexNews.GameModeOn = vm.IsGameModeOn;

            // The Monitoring tab pauses its panel refreshes and rail animation
            // whenever it isn't the page actually showing. The Checked/Unchecked
            // handlers below flip it whichever way the radio selection changes.
            NavPerformance.Checked += (_, _) => vm.Monitor.PageVisible = true;
            NavPerformance.Unchecked += (_, _) => vm.Monitor.PageVisible = false;
            // The initial value is set explicitly, because Checked does not fire for IsChecked set
            // in XAML before these handlers attach.
            vm.Monitor.PageVisible = NavPerformance.IsChecked == true;

            NavController.Checked += (_, _) => vm.Controller.PageVisible = true;
            NavController.Unchecked += (_, _) => vm.Controller.PageVisible = false;
            vm.Controller.PageVisible = NavController.IsChecked == true;

            // Escape backs out of the room's zoomed-in monitor back to the PC.
            PageAldaBexNews.EscapePressed += (_, _) => _room?.CloseMonitor();

            // Start in the room when the setting is on.
            if (vm.RoomViewBeta) ApplyRoomMode(true);

            // Only the real, non-injected window publishes itself as the app-wide view model.
            if (!_viewModelInjected) App.MainVm = vm;

            // Services, tray, sleep wiring and startup scan are set up only for the non-injected
            // window with services. An injected view model gets just the page wiring above.
            if (!_viewModelInjected && vm.AppServices != null)
            {
                _popup = new GameStartPopup(vm.AppServices,
                    title =>
                    {
                        // Straight to the game's digest rather than the newest article.
                        GoTo("News");
                        vm.NewsVm.NavigateToGameDigest(title);
                        ShowAndFront();
                    },
                    vm.NewsVm.ReloadFromSnapshot);
                vm.BetaLabVm.SetHotkeyService(new Views.Beta.WindowHotkey(this));
                App.InstanceMessage += HandleInstanceMessage;
                // Hidden or minimized pauses the decorative animations and
                // tells the view model the window is out of sight.
                void ApplyShown(bool shown)
                {
                    vm.SetWindowVisible(shown);
                    if (HeroRig != null) HeroRig.AnimationsEnabled = shown && !_sleep.Asleep;
                    ApplyRoomSleep(animate: false);
                    PageAldaBexNews.WindowHidden = !shown || _sleep.Asleep;
                }

                void SyncWindowVisibleNow()
                {
                    bool shown = IsVisible && WindowState != WindowState.Minimized;
                    ApplyShown(shown);
                }

                StateChanged += (_, _) => SyncWindowVisibleNow();
                IsVisibleChanged += (_, _) => SyncWindowVisibleNow();

                BuildSleepWiring(vm);
                _tray = new TrayController(this, vm);
                Closed += (_, _) => _tray?.Dispose();

                bool startMinimized = Array.Exists(
                    Environment.GetCommandLineArgs(),
                    x => string.Equals(x, "--minimized", StringComparison.OrdinalIgnoreCase));

                // ExpectStartupScan is called before the scan starts, so state that depends on the
                // scan knows it is pending. The returned task is not awaited.
                vm.ExpectStartupScan();
                vm.RunStartupScanAsync();
                vm.InitStartupSetting(new BeldaLin.Core.Platform.StartupSetting(
                    new BeldaLin.Core.Platform.RealStartupTask(),
                    Environment.ProcessPath,
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    BeldaLin.Core.Platform.RealStartupTask.ReadInstallPath()));

                // Minimizing happens here, before OnSourceInitialized, so placement restore sees
                // minimizedAtStart and keeps the window minimized.
                if (startMinimized)
                    WindowState = WindowState.Minimized;
            }

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        // ---- Window placement ----
        //
        // The monitor the window sits on is found via Windows.Forms.Screen
        // rather than comparing device-independent pixels by hand: it knows
        // every attached screen's true rectangle, and clamping off screens is
        // then only PixelRect math, kept in Core.

        private struct NativePlacement
        {
            public int Length;
            public int Flags;
            public int ShowCmd;
            public int MinX, MinY;
            public int MaxX, MaxY;
            public NativeRect Normal;
        }

        private struct NativeRect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref NativePlacement p);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, ref NativePlacement p);

        /// <summary>
        /// Restores the saved size/position once the native window exists.
        /// Skipped when the view model was injected.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            if (_viewModelInjected || DataContext is not MainViewModel vm) return;

            try
            {
                // This is read before the saved placement is applied, because applying it changes
                // WindowState.
                bool minimizedAtStart = WindowState == WindowState.Minimized;
                var (rect, maximized) = vm.SavedWindow;
                if (rect is null)
                {
                    // First run: open maximized by default rather than a small
                    // window floating in the middle of a big display.
                    if (!minimizedAtStart) WindowState = WindowState.Maximized;
                    return;
                }

                var screens = System.Windows.Forms.Screen.AllScreens
                    .Select(s => new BeldaLin.Core.Platform.PixelRect(
                        s.WorkingArea.Left, s.WorkingArea.Top,
                        s.WorkingArea.Width, s.WorkingArea.Height))
                    .ToList();

                var dpi = VisualTreeHelper.GetDpi(this);
                // The minimum size is converted from DIPs to device pixels and rounded up. For
                // example, 800 at 1.5 scale gives 1200. DpiScaleX is used for both axes.
                var clamped = BeldaLin.Core.Platform.WindowPlacementClamp.Clamp(
                    rect.Value, screens,
                    (int)Math.Ceiling(MinWidth * dpi.DpiScaleX),
                    (int)Math.Ceiling(MinHeight * dpi.DpiScaleX));
                // A null result leaves the default position in place.
                if (clamped is null) return;

                var hwnd = new WindowInteropHelper(this).Handle;
                var placement = new NativePlacement
                {
                    Length = Marshal.SizeOf<NativePlacement>()
                };
                if (!GetWindowPlacement(hwnd, ref placement)) return;

                placement.Normal = new NativeRect
                {
                    Left = clamped.Value.Left,
                    Top = clamped.Value.Top,
                    Right = clamped.Value.Right,
                    Bottom = clamped.Value.Bottom
                };
                // A window started minimized stays minimized; otherwise it
                // comes back maximized or normal as it was saved.
                placement.ShowCmd = minimizedAtStart ? 2
                    : maximized ? 3
                    : 1;  // SW_SHOWNORMAL
                SetWindowPlacement(hwnd, ref placement);
            }
            catch
            {
                // Window placement is cosmetic; a failure just means the
                // window opens where Windows puts it by default.
            }
        }

        /// <summary>
        /// Persists the current size/position (in screen pixels) and
        /// maximized flag - called on close.
        /// </summary>
        private void SaveWindowPlacement()
        {
            if (_viewModelInjected || DataContext is not MainViewModel vm) return;
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var placement = new NativePlacement
                {
                    Length = Marshal.SizeOf<NativePlacement>()
                };
                if (!GetWindowPlacement(hwnd, ref placement)) return;

                var n = placement.Normal;
                // A degenerate or empty rectangle is never saved, so the next start does not
                // restore a zero-size window.
                if (n.Right - n.Left <= 0 || n.Bottom - n.Top <= 0) return;
                vm.SaveWindow(
                    new BeldaLin.Core.Platform.PixelRect(
                        n.Left, n.Top, n.Right - n.Left, n.Bottom - n.Top),
                    WindowState == WindowState.Maximized);
            }
            catch
            {
                // See the matching catch in OnSourceInitialized.
            }
        }

        // ---- Pages, recovery check, close prompt ----

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_viewModelInjected) return;

            if (DataContext is MainViewModel loadedVm)
                loadedVm.BetaLabVm.RestoreSavedToggles();

            // A message passed on the command line at first launch is consumed once, then handled
            // as if a second instance had sent it.
            if (App.StartupMessage is string msg)
            {
                App.ConsumeStartupMessage();
                HandleInstanceMessage(msg);
            }

            if (DataContext is MainViewModel vm && vm.AppServices != null)
            {
                // List refresh and catalogue rebuild run in the background.
                _ = Task.Run(async () =>
                {
                    if (await vm.AppServices.OnlineSafeList.RefreshAsync())
                        vm.AppServices.ScanService.RebuildCatalogues();
                });

                var engine = vm.AppServices.Engine;
                // A leftover means game mode from an earlier run was never turned off. The user
                // chooses between restoring now and keeping game mode marked as active.
                var leftover = engine.CheckForLeftover();
                if (leftover != null)
                {
                    var when = leftover.CreatedUtc.ToLocalTime().ToString();
                    var msgText =
                        $"Game Mode is still on from last time (started {when}). " +
                        "Restore your PC to normal now?";

                    if (MessageBox.Show(msgText, "Restore PC",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        var result = await engine.TurnOffAsync();
                        vm.AppServices.LogSink.Log("Info",
                            $"Startup restore result: {result.Message}");
                        // The state is read back from the engine, so a partial restore still shows
                        // as active.
                        vm.IsGameModeOn = engine.IsActive;
                        vm.StatusText = engine.IsActive
                            ? "STATUS: GAME MODE ACTIVE" : "STATUS: NORMAL DESKTOP";
                    }
                    else
                    {
                        vm.StatusText = "STATUS: GAME MODE ACTIVE";
                        vm.IsGameModeOn = true;
                    }
                }
            }
        }

        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Set once the restore below has finished: let its Close() through.
            if (_isClosingAfterRestore) return;
            if (_viewModelInjected) return;

            // Placement is saved before any prompt, so it is stored even if the close is then
            // cancelled.
            SaveWindowPlacement();

            if (DataContext is MainViewModel vm && vm.AppServices != null)
            {
                var engine = vm.AppServices.Engine;
                // With game mode off, the window closes straight away with no prompt.
                if (!engine.IsActive) return;

                string text =
                    "Game Mode is on. Restore everything before closing?" +
                    Environment.NewLine + Environment.NewLine +
                    "No = keep services stopped and apps caged until next start " +
                    "(frozen apps are resumed either way).";

                var result = MessageBox.Show(text, "Game Mode Active",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                // Cancel keeps the window open and game mode on. Nothing is restored.
                if (result == MessageBoxResult.Cancel) { e.Cancel = true; return; }
                if (result == MessageBoxResult.No)
                {
                    // Choosing No still closes the window, so frozen apps are resumed here. A
                    // failure at this point must not stop the close.
                    try { engine.EmergencyResumeFrozen(); } catch { }
                    return;
                }
                // A dialog dismissed any other way closes without restoring.
                if (result != MessageBoxResult.Yes) return;

                // The close is cancelled before the first await, because the Closing event has
                // already returned by the time the restore finishes. After the restore, the flag
                // is set and Close() is called again, whether the restore succeeded, failed or
                // threw.
                e.Cancel = true;
                try
                {
                    var restore = await engine.TurnOffAsync();
                    if (!restore.Success && restore.Failures.Count > 0)
                    {
                        var failText = string.Join(Environment.NewLine, restore.Failures);
                        MessageBox.Show(
                            "Some restore steps failed:" + Environment.NewLine + failText,
                            "Restore Incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Restore error: " + ex.Message,
                        "Restore Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // This flag lets the second Close() skip the prompt. Without it, the window
                    // would ask again and restore again in a loop.
                    _isClosingAfterRestore = true;
                    Close();
                }
            }
        }
    }
}
