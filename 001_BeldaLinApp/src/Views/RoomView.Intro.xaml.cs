/*
 * Runs the room's boot intro and scan progress bar, and wires the view to its view model. Each
 * boot timer tick asks IntroTiming which phase the elapsed time is in. It switches the bar to its
 * complete look once, and at Done it fades the bar, lights every light group and passes the
 * machine's final stage to ShowStage; clicks, FinishIntroNow and the preview methods end that path
 * early. AttachViewModel and DetachViewModel add and remove subscriptions as a pair, and the
 * events they hook drive the start cue, dashboard refreshes, toasts and the room hue. A hue change
 * is debounced, recolours gradient stops directly and recolours photos on a background task, where
 * a version counter makes the newest request win.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BeldaLin.App.ViewModels;
using BeldaLin.Core.Companion.Library;

namespace BeldaLin.App.Views;

public partial class RoomView : UserControl
{
    /// <summary>
    /// Incrementing _barGen on every call lets a later call cancel the Completed handler of an
    /// earlier fade-out, so an old fade cannot collapse a bar that was just shown again.
    /// </summary>
    private void ShowScanBar(bool on)
    {
        var gen = ++_barGen;
        if (on)
        {
            ScanTitle.Text = "Scanning your PC…";
            ScanCheck.Visibility = Visibility.Collapsed;
            ScanStep.Visibility = Visibility.Visible;
            // Step text comes from the view model when it has some; otherwise existing text is
            // kept, and the fallback is used only when the block is empty.
            if (DataContext is MainViewModel vm && !string.IsNullOrEmpty(vm.ScanStepText))
            {
                ScanStep.Text = vm.ScanStepText;
            }
            else if (string.IsNullOrEmpty(ScanStep.Text))
            {
                ScanStep.Text = "Finding games…";
            }
            ScanBar.Visibility = Visibility.Visible;
            // Fades in from 0 to 1 over 250 ms, and HoldEnd keeps opacity at 1 after the animation
            // ends.
            ScanBar.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)) { FillBehavior = FillBehavior.HoldEnd });
            if (AnimationsAllowed)
            {
                // The shimmer sweeps X from -120 to 330 every 1100 ms without end; with animations
                // disallowed it is parked at X = 120 instead.
                ScanShimmerShift.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-120, 330, TimeSpan.FromMilliseconds(1100))
                    {
                        RepeatBehavior = RepeatBehavior.Forever
                    });
            }
            else
            {
                ScanShimmerShift.X = 120;
            }
            return;
        }
        // Passing null removes the shimmer animation so X goes back to its base value.
        ScanShimmerShift.BeginAnimation(TranslateTransform.XProperty, null);
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300)) { FillBehavior = FillBehavior.HoldEnd };
        // Collapses only if no later call has bumped _barGen and no intro flicker is active.
        // Example: hide at gen 5, then show at gen 6 before the fade ends; the handler sees 5 != 6
        // and leaves the bar visible.
        fade.Completed += (_, _) => { if (gen == _barGen && !_introFlicker) ScanBar.Visibility = Visibility.Collapsed; };
        ScanBar.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Ends the intro at once. Bumping _barGen voids any pending fade handler, and animations are
    /// removed before values are set so nothing keeps overriding them.
    /// </summary>
    private void EndIntroVisuals()
    {
        _barGen++;
        _introFlicker = false;
        _bootTimer.Stop();
        ScanShimmerShift.BeginAnimation(TranslateTransform.XProperty, null);
        ScanBar.BeginAnimation(OpacityProperty, null);
        ScanBar.Opacity = 0;
        ScanBar.Visibility = Visibility.Collapsed;
        foreach (var group in LightGroups())
        {
            foreach (var element in group)
            {
                // The animation is cleared first because a held animation value takes precedence
                // over the local Opacity = 1.
                element.BeginAnimation(OpacityProperty, null);
                element.Opacity = 1;
            }
        }
    }

    /// <summary>
    /// Shows the bar frozen in a chosen state. It stops the boot timer, jumps the machine to Off
    /// and sets the title, check mark and step text without animation; the shimmer is parked at
    /// 120.
    /// </summary>
    public void PreviewScanBar(string step, bool complete)
    {
        _started = true;
        _bootTimer.Stop();
        _introFlicker = false;
        _machine.Jump(RoomStage.Off);
        ShowStage(RoomStage.Off, false, 700);
        // The held fade animation is removed first, otherwise Opacity = 1 below would have no
        // visible effect.
        ScanBar.BeginAnimation(OpacityProperty, null);
        ScanBar.Visibility = Visibility.Visible;
        ScanBar.Opacity = 1;
        ScanTitle.Text = complete ? "Scan complete" : "Scanning your PC…";
        ScanCheck.Visibility = complete ? Visibility.Visible : Visibility.Collapsed;
        ScanStep.Visibility = complete ? Visibility.Collapsed : Visibility.Visible;
        ScanStep.Text = step;
        ScanShimmerShift.X = 120;
    }

    /// <summary>
    /// Shows or hides Stage2 and Stage3 together, clearing their opacity animations so the values
    /// apply immediately.
    /// </summary>
    private void SetFlash(bool on)
    {
        foreach (UIElement element in new UIElement[] { Stage2, Stage3 })
        {
            element.BeginAnimation(OpacityProperty, null);
            element.Opacity = on ? 1 : 0;
        }
    }

    /// <summary>
    /// Like PreviewScanBar, it halts the boot and holds the Off stage, then sets only the flash
    /// layers.
    /// </summary>
    public void PreviewFlash(bool on)
    {
        _started = true;
        _bootTimer.Stop();
        _machine.Jump(RoomStage.Off);
        ShowStage(RoomStage.Off, false, 700);
        SetFlash(on);
    }

    private void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to ClientAreaAnimation or to a null or empty name, which by the
        // INotifyPropertyChanged convention means that all properties changed.
        if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != nameof(SystemParameters.ClientAreaAnimation))
        {
            return;
        }
        // The work is queued on the dispatcher, and _loaded is checked inside the queued action
        // because the view may unload before it runs.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_loaded)
            {
                return;
            }
            if (!AnimationsAllowed)
            {
                // Once animations are turned off, running animations are snapped to their end
                // state before ambient effects and the cue are re-synced.
                SnapToCurrentState();
            }
            SyncAmbient();
            UpdateStartCue();
        }));
    }

    public void FinishIntroNow()
    {
        // Does nothing unless booting; otherwise it ends the intro visuals and shows the final
        // stage without animation.
        if (!_machine.IsBooting) return;
        EndIntroVisuals();
        ShowStage(_machine.FinishBoot(), false, 700);
    }

    private void OnBootTick(object? sender, EventArgs e)
    {
        if (!_machine.IsBooting)
        {
            _bootTimer.Stop();
            return;
        }
        bool reduced = !AnimationsAllowed;
        // Elapsed time is truncated to whole milliseconds, so 1234.9 ms becomes 1234.
        int ms = (int)(DateTime.UtcNow - _introStart).TotalMilliseconds;
        // The reduced light duration is used when animations are off, and the time Complete was
        // first shown is passed back on later ticks.
        IntroPhase phase = IntroTiming.Evaluate(ms, ScanActive, LightsMs(reduced), _completeShownAtMs);
        // Runs once, because _completeShownAtMs is set here and the condition then fails on later
        // ticks.
        if (phase == IntroPhase.Complete && !_completeShownAtMs.HasValue)
        {
            _completeShownAtMs = ms;
            ScanTitle.Text = "Scan complete";
            ScanCheck.Visibility = Visibility.Visible;
            ScanStep.Visibility = Visibility.Collapsed;
            ScanShimmerShift.BeginAnimation(TranslateTransform.XProperty, null);
            ScanShimmerShift.X = 120;
        }
        else if (phase == IntroPhase.Done)
        {
            // The timer stops first so no further tick re-enters; then the bar fades, all lights
            // go fully on, and the final stage fades in over FinalFadeMs.
            _bootTimer.Stop();
            _introFlicker = false;
            ShowScanBar(false);
            foreach (var group in LightGroups())
            {
                foreach (var element in group)
                {
                    element.BeginAnimation(OpacityProperty, null);
                    element.Opacity = 1;
                }
            }
            ShowStage(_machine.FinishBoot(), true, RoomIntro.FinalFadeMs(reduced));
        }
    }

    /// <summary>
    /// Same as FinishIntroNow, but the final stage fades in over 300 ms.
    /// </summary>
    private void SkipIntro()
    {
        if (!_machine.IsBooting) return;
        EndIntroVisuals();
        ShowStage(_machine.FinishBoot(), true, 300);
    }

    /// <summary>
    /// As a preview (tunneling) override, this sees the press before any child control does.
    /// </summary>
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        if (_machine.IsBooting)
        {
            // A click anywhere while the room is waking up ends the intro early.
            SkipIntro();
            e.Handled = true; // still never reach the monitor/sign/command
            return;
        }
        base.OnPreviewMouseDown(e);
    }

    /// <summary>
    /// Removing the static SystemParameters handler matters because a static event keeps a
    /// reference to this view for as long as the handler stays attached.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _loaded = false;
        SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
        _bootTimer.Stop();
        DetachViewModel();
        _toastTimer.Stop();
        SnapToCurrentState();
        SyncAmbient();
    }

    private void AttachViewModel()
    {
        // Detaching first means attaching twice never double-subscribes handlers.
        DetachViewModel();
        // Any INotifyPropertyChanged context gets the general handler; the cue, log, library and
        // dashboard hooks need a MainViewModel.
        _vm = DataContext as INotifyPropertyChanged;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnViewModelChanged;
        }
        if (DataContext is MainViewModel m)
        {
            m.PropertyChanged += OnCueSourceChanged;
            m.Welcome.PropertyChanged += OnCueSourceChanged;
            m.Tutorial.PropertyChanged += OnCueSourceChanged;
            _log = m.ActionLog;
            _log.CollectionChanged += OnLogChanged;
            _library = m.LibraryVm.FilteredGames;
            _library.CollectionChanged += OnLibraryChanged;
            // AppServices may be null, in which case no library-service hook is made.
            _libraryService = m.AppServices?.LibraryService;
            if (_libraryService != null) _libraryService.Changed += OnLibraryServiceChanged;
            QueuePosterRefresh();
            Watch(m.Programs);
            Watch(m.CloseApps);
            Watch(m.Services);
        }
        RefreshDashboard();
        UpdateStartCue();
        SyncHueSlider();
        // ApplyRoomHue is called here only for shifts of at least 0.5, the same threshold it uses
        // to decide that photos need recolouring.
        if (DataContext is MainViewModel rh && rh.RgbHueShift >= 0.5)
        {
            ApplyRoomHue();
        }
    }

    private void OnCueSourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The main view model counts only for StartCueSeen, while the Welcome and Tutorial senders
        // count only for IsVisible.
        if (sender is MainViewModel
            ? e.PropertyName == nameof(MainViewModel.StartCueSeen)
            : e.PropertyName == "IsVisible")
        {
            UpdateStartCue();
        }
    }

    private void UpdateStartCue()
    {
        var vm = DataContext as MainViewModel;
        // The cue shows when forced, or when StartCueSeen is false and both Welcome and Tutorial
        // are hidden; a null Welcome or Tutorial fails the pattern and hides it.
        bool show = _cueForced
            || (vm is { StartCueSeen: false } && vm.Welcome is { IsVisible: false } && vm.Tutorial is { IsVisible: false });
        // Screen-reader help text follows the cue, and it is cleared to empty when the cue is
        // hidden.
        AutomationProperties.SetHelpText(_monitorButton!, show ? "Click here to start" : string.Empty);
        if (!show)
        {
            if (_cueShown || _cueAnimating)
            {
                StartCueBob.BeginAnimation(TranslateTransform.YProperty, null);
            }
            StartCue.Visibility = Visibility.Collapsed;
            _cueShown = false;
            _cueAnimating = false;
            return;
        }
        StartCue.Visibility = Visibility.Visible;
        // Measuring with infinite space gives the cue's natural size before layout, so centring
        // works the first time it is shown.
        StartCue.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = StartCue.DesiredSize;
        // First throws if no hotspot has the monitor label.
        var bounds = _wall.Hotspots.First(h => h.Label == MonitorLabel).Bounds;
        // Centres the cue 22 px above the monitor: bounds X=100 and Width=200 with a cue 80 wide
        // gives left = 100 + 100 - 40 = 160.
        Canvas.SetLeft(StartCue, bounds.X + (bounds.Width / 2) - (size.Width / 2));
        Canvas.SetTop(StartCue, bounds.Y - size.Height - 22);

        bool animate = Animate;
        // Repositioning still happens on every call, but the bob animation restarts only when
        // visibility or the animate mode changes.
        if (_cueShown && _cueAnimating == animate)
        {
            return;
        }
        _cueShown = true;
        _cueAnimating = animate;
        StartCueBob.BeginAnimation(TranslateTransform.YProperty, null);
        if (animate)
        {
            // Bobs Y between 0 and ParallaxX over 900 ms each way with sine easing, reversing
            // without end.
            StartCueBob.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, ParallaxX, new Duration(TimeSpan.FromMilliseconds(900)))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
        }
    }

    public void ShowStartCueForPreview(bool show)
    {
        _cueForced = show;
        UpdateStartCue();
    }

    /// <summary>
    /// The collection is recorded in _watched so DetachViewModel can unsubscribe it later.
    /// </summary>
    private void Watch(INotifyCollectionChanged c) { c.CollectionChanged += OnDashboardDataChanged; _watched.Add(c); }
    private void OnDashboardDataChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueueDashboardRefresh();

    private void DetachViewModel()
    {
        // Unsubscribes from the stored _vm rather than DataContext, which may already point to a
        // new object.
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnViewModelChanged;
        }
        if (_vm is MainViewModel m)
        {
            m.PropertyChanged -= OnCueSourceChanged;
            m.Welcome.PropertyChanged -= OnCueSourceChanged;
            m.Tutorial.PropertyChanged -= OnCueSourceChanged;
        }
        _vm = null;
        if (_log != null)
        {
            _log.CollectionChanged -= OnLogChanged;
        }
        _log = null;
        if (_library != null)
        {
            _library.CollectionChanged -= OnLibraryChanged;
        }
        _library = null;
        if (_libraryService != null) _libraryService.Changed -= OnLibraryServiceChanged;
        _libraryService = null;
        foreach (var c in _watched) c.CollectionChanged -= OnDashboardDataChanged;
        _watched.Clear();
        UnhookRows();
    }

    private void SyncHueSlider()
    {
        // The hue slider appears only in game mode and while the view is not zoomed.
        HuePanel.Visibility = ReadGameMode() && !_zoomed ? Visibility.Visible : Visibility.Collapsed;
    }

    // Coalesces slider/reset write-back: each move only restarts this cheap 70 ms timer; the
    // actual (re)compute runs once the changes pause.
    private void OnRoomHueChanged()
    {
        _hueDebounce ??= new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(70) };
        // Removing the handler before adding it keeps exactly one Tick subscription however often
        // this runs.
        _hueDebounce.Tick -= HueDebounceTick;
        _hueDebounce.Tick += HueDebounceTick;
        // Stop then Start restarts the 70 ms countdown, so only the last change in a burst reaches
        // the tick.
        _hueDebounce.Stop();
        _hueDebounce.Start();
    }

    private void HueDebounceTick(object? sender, EventArgs e)
    {
        // The timer is stopped so each pause in changes applies the hue only once.
        _hueDebounce?.Stop();
        ApplyRoomHue();
    }

    private void ApplyRoomHue()
    {
        var vm = DataContext as MainViewModel;
        // A missing MainViewModel means a shift of 0.0.
        double shift = vm is null ? 0.0 : BeldaLin.App.ViewModels.RgbHue.Normalize(vm.RgbHueShift);
        _roomHue = shift;
        _caseHuesShifted = null;
        // A running case hue animation is restarted so it picks up the new hue; otherwise the base
        // glow colours are reset.
        if (_caseHueRunning)
        {
            SetCaseHue(false);
            SetCaseHue(true);
        }
        else
        {
            for (int i = 0; i < _caseGlows.Count; i++)
            {
                // Glows cycle through CaseHues by index: 5 glows and 3 hues give hues 0, 1, 2, 0,
                // 1.
                _caseGlows[i].Item2.Color = CaseHues[i % CaseHues.Length];
            }
        }

        // Shifts only the RGB channels and keeps alpha, so transparent gradient ends stay
        // transparent.
        static System.Windows.Media.Color Sh(System.Windows.Media.Color c, double s)
        {
            var (r, g, b) = BeldaLin.App.ViewModels.RgbHue.Shift(c.R, c.G, c.B, s);
            return System.Windows.Media.Color.FromArgb(c.A, r, g, b);
        }

        // Each light uses an opaque stop and a fully transparent stop of the same colour, so it
        // fades out in the shifted hue.
        foreach (var (stop, src) in new (System.Windows.Media.GradientStop stop, System.Windows.Media.Color src)[]
        {
            (LA0, System.Windows.Media.Color.FromArgb(0xFF, 0x35, 0xE6, 0xFF)),
            (LA1, System.Windows.Media.Color.FromArgb(0x00, 0x35, 0xE6, 0xFF)),
            (LB0, System.Windows.Media.Color.FromArgb(0xFF, 0xFF, 0x4D, 0xA6)),
            (LB1, System.Windows.Media.Color.FromArgb(0x00, 0xFF, 0x4D, 0xA6)),
            (LC0, System.Windows.Media.Color.FromArgb(0xFF, 0x9A, 0x5C, 0xFF)),
            (LC1, System.Windows.Media.Color.FromArgb(0x00, 0x9A, 0x5C, 0xFF)),
        })
        {
            stop.Color = Sh(src, shift);
        }

        // the two chase bars
        var gA = (System.Windows.Media.LinearGradientBrush)ChaseA.Fill;
        var gB = (System.Windows.Media.LinearGradientBrush)ChaseB.Fill;
        gA.GradientStops[0].Color = Sh(System.Windows.Media.Color.FromArgb(0x00, 0x35, 0xE6, 0xFF), shift);
        gA.GradientStops[1].Color = Sh(System.Windows.Media.Color.FromArgb(0xEE, 0xB8, 0xF8, 0xFF), shift);
        // Stop 2 copies stop 0, so each chase bar fades in and out with the same end colour.
        gA.GradientStops[2].Color = gA.GradientStops[0].Color;
        gB.GradientStops[0].Color = Sh(System.Windows.Media.Color.FromArgb(0x00, 0xFF, 0x3D, 0xCB), shift);
        gB.GradientStops[1].Color = Sh(System.Windows.Media.Color.FromArgb(0xD8, 0xFF, 0x7A, 0xE0), shift);
        gB.GradientStops[2].Color = gB.GradientStops[0].Color;

        // Stage-4 photos: at neutral hue the original images are used as-is; otherwise they are
        // shifted off the UI thread, latest wins.
        var targets = new[] { Stage4, RgbA, RgbB };
        // The version is bumped before the neutral branch, so returning to neutral also voids any
        // shift still running in the background.
        int version = ++_hueVersion;
        if (shift < 0.5)
        {
            for (int i = 0; i < 3; i++)
            {
                targets[i].Source = new BitmapImage(new System.Uri(HuePhotoUris[i]));
            }
            return;
        }
        var dispatcher = Dispatcher;
        // Shifting large photos runs off the UI thread; the frozen results can then be handed back
        // to the dispatcher.
        System.Threading.Tasks.Task.Run(() =>
        {
            var results = new BitmapSource[3];
            for (int i = 0; i < 3; i++)
            {
                // Between photos, a newer slider value stops this compute.
                if (version != _hueVersion) return; // newer slider value — drop this compute
                // Each decoded photo is cached in _huePhotos and reused by later shifts.
                _huePhotos![i] ??= LoadHuePhoto(HuePhotoUris[i]);
                results[i] = ShiftPhoto(_huePhotos[i]!, shift, () => version != _hueVersion)!;
                // A null result means ShiftPhoto saw cancellation partway through.
                if (results[i] is null) return;
            }
            dispatcher.BeginInvoke(() =>
            {
                // The version is checked again on the UI thread, since a newer request may have
                // started after this compute finished.
                if (version != _hueVersion) return;
                for (int i = 0; i < 3; i++)
                {
                    targets[i].Source = results[i];
                }
            });
        });
    }

    /// <summary>
    /// Decodes at 2000 px width, with height scaled to keep the aspect ratio. OnLoad reads the file
    /// during EndInit, conversion to Bgra32 gives the 4-byte pixel layout ShiftPhoto expects, and
    /// Freeze makes the result usable across threads.
    /// </summary>
    private static BitmapSource LoadHuePhoto(string uri)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.UriSource = new System.Uri(uri);
        img.DecodePixelWidth = 2000;
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        var conv = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        conv.Freeze();
        return conv;
    }

    // Shifts every pixel via RgbHue.Shift.
    // Each row writes only its own [y*stride, (y+1)*stride) slice -> race-free under Parallel.For.
    private static BitmapSource? ShiftPhoto(BitmapSource src, double shift, System.Func<bool> cancelled)
    {
        // Bgra32 has 4 bytes per pixel, so a 2000-pixel-wide row spans 8000 bytes.
        int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
        var px = new byte[stride * h];
        src.CopyPixels(px, stride, 0);
        System.Threading.Tasks.Parallel.For(0, h, (y, state) =>
        {
            // Cancellation is polled on every 32nd row (y = 0, 32, 64 …), and state.Stop prevents
            // new rows from being scheduled.
            if ((y & 31) == 0 && cancelled()) { state.Stop(); return; }
            int row = y * stride;
            for (int x = 0; x < w; x++)
            {
                int o = row + x * 4; // BGRA: B,G,R,A
                // Alpha at o + 3 is left untouched.
                var (r, gg, bb) = BeldaLin.App.ViewModels.RgbHue.Shift(px[o + 2], px[o + 1], px[o], shift);
                px[o + 2] = r; px[o + 1] = gg; px[o] = bb;
            }
        });
        // Checked again after the loop, so a buffer that was only partly shifted is thrown away
        // instead of shown.
        if (cancelled()) return null;
        var outBmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
        outBmp.Freeze();
        return outBmp;
    }

    private bool ReadGameMode() => DataContext is MainViewModel vm && vm.IsGameModeOn;

    /// <summary>
    /// One property can match several branches; IsGameModeOn updates the slider, the dashboard and
    /// the machine stage.
    /// </summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.RgbHueShift))
        {
            OnRoomHueChanged();
        }
        if (e.PropertyName == nameof(MainViewModel.IsGameModeOn))
        {
            SyncHueSlider();
        }
        if (e.PropertyName is nameof(MainViewModel.IsGameModeOn) or nameof(MainViewModel.HasScan) or nameof(MainViewModel.LastScanAt) or nameof(MainViewModel.CpuSummary) or nameof(MainViewModel.PcParts))
        {
            QueueDashboardRefresh();
        }
        if (e.PropertyName == nameof(MainViewModel.ScanStepText))
        {
            // Empty step text is ignored, so the bar keeps its last step.
            if (DataContext is MainViewModel vm2 && !string.IsNullOrEmpty(vm2.ScanStepText))
            {
                ScanStep.Text = vm2.ScanStepText;
            }
        }
        if (e.PropertyName == nameof(MainViewModel.StatusText) && DataContext is MainViewModel v && !string.IsNullOrWhiteSpace(v.StatusText))
        {
            ShowToast(v.StatusText);
        }
        if (e.PropertyName == nameof(MainViewModel.IsGameModeOn)
            && _machine.SetGameMode(ReadGameMode()) is { } next)
        {
            ShowStage(next, Animate, 700);
        }
    }

    /// <summary>
    /// Fits the neon sign element onto the sign's four corners in photo space, or hides the sign
    /// when the wall has none.
    /// </summary>
    private void BuildSign()
    {
        if (_wall.Sign is null)
        {
            NeonSign.Visibility = Visibility.Collapsed;
            return;
        }
        var corners = _wall.Sign.ToPhoto(_wall.PhotoWidth, _wall.PhotoHeight);
        // Width averages edges 0–1 and 3–2, and height averages 0–3 and 1–2; top 200 and bottom
        // 180 give width 190.
        double width = (Dist(corners[0], corners[1]) + Dist(corners[3], corners[2])) / 2;
        double height = (Dist(corners[0], corners[3]) + Dist(corners[1], corners[2])) / 2;
        var fit = QuadFit.Fit(width, height, corners);
        NeonSign.Width = width;
        NeonSign.Height = height;
        // The six affine components of the fit are copied into SignMatrix, which maps the width ×
        // height element onto the photo.
        SignMatrix.Matrix = new Matrix(fit.M11, fit.M12, fit.M21, fit.M22, fit.OffsetX, fit.OffsetY);
    }

    /// <summary>
    /// True maps to the on command's name and false to the off command's name.
    /// </summary>
    public static string CommandNameFor(bool gameModeOn) => gameModeOn ? "GameModeOnCommand" : "GameModeOffCommand";

    private void NeonSign_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // A click during boot halts the timer and resyncs the machine to the current game mode
        // before the toggle.
        if (_machine.IsBooting)
        {
            _bootTimer.Stop();
            ShowStage(_machine.Resync(ReadGameMode()), false, 700);
        }
        // Toggles: when game mode is on the off command runs, and when it is off the on command
        // runs; if the command cannot execute, a toast explains why.
        var command = vm.IsGameModeOn ? vm.GameModeOffCommand : vm.GameModeOnCommand;
        if (command.CanExecute(null)) command.Execute(null);
        else ShowToast(vm.IsGameModeOn ? "Game Mode is busy, try again in a moment" : "Game Mode is already on or busy");
    }
}
