/*
 * Runs a guided tour as a list of steps. Start picks the room or classic step list from the main
 * view model's RoomViewBeta flag, moves to the first step and shows the tour. Next and Back then
 * walk the list, and each move raises StepChanged so the view can highlight the step's target.
 * TutorialLayout works out where the callout box sits next to the highlighted area. Finish hides
 * the tour, marks it seen on the main view model and raises Closed. Next and Back do nothing until
 * Start has made the tour visible.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace BeldaLin.App.ViewModels;

public sealed record TutorialStep(
    string Id,
    string Title,
    string Text,
    TutorialTarget Target,
    bool InsideMonitor = false);

/// <summary>
/// Holds two fixed step lists: nine steps for the room view and five for the classic view.
/// </summary>
public static class TutorialPlan
{
    private static readonly IReadOnlyList<TutorialStep> RoomSteps =
    [
        new("welcome", "Welcome", "This room is your dashboard: everything the Hub does is one click away.", TutorialTarget.Center),
        new(
            "sign",
            "GAME MODE sign",
            "Click the neon sign to turn Game Mode ON (it pauses the background apps you ticked, so fewer of them compete with your game) or OFF (everything goes back).",
            TutorialTarget.Sign),
        new("note", "HUB STATUS", "This note shows your last scan and how many suggestions are ticked.", TutorialTarget.Note),
        new("headphones", "Headphones", "Click the headphones to open the Windows Sound settings.", TutorialTarget.Headphones),
        new("case", "Your PC", "Hover the PC case to see your PC specs.", TutorialTarget.Case),
        new("monitor", "The monitor", "Click the AldaBex Hub tile on the monitor to go into the full app. The News tile opens AldaBex News.", TutorialTarget.Monitor),
        new("pages", "Every page", "The sidebar holds the pages: Programs, Services, Cleaner, Shortcuts and Settings.", TutorialTarget.Sidebar, true),
        new(
            "actions",
            "Scan, tick, ON and OFF",
            "Scan, tick the suggestions you want, then press GAME MODE ON; OFF restores everything.",
            TutorialTarget.Actions,
            true),
        new("back", "Back to the room", "Back returns you to the room. That is the tour.", TutorialTarget.BackButton, true),
    ];

    private static readonly IReadOnlyList<TutorialStep> ClassicSteps =
    [
        new("welcome", "Welcome", "This is your dashboard: everything the Hub does starts here.", TutorialTarget.Center),
        new(
            "actions",
            "GAME MODE ON and OFF",
            "ON pauses the background apps you ticked, so fewer of them compete with your game; OFF puts everything back.",
            TutorialTarget.Actions),
        new(
            "scan",
            "Scan",
            "Scan looks at what is running and suggests what to pause; you tick what you want and nothing is ticked for you.",
            TutorialTarget.ScanButton),
        new("pages", "Every page", "The sidebar holds the pages: Programs, Services, Cleaner, Shortcuts and Settings.", TutorialTarget.Sidebar),
        new("settings", "Settings", "Settings is where you can replay this tour any time.", TutorialTarget.SettingsNav),
    ];

    public static IReadOnlyList<TutorialStep> For(bool roomView)
        => roomView ? RoomSteps : ClassicSteps;
}

public static class TutorialLayout
{
    public const double Margin = 16;

    /// <summary>
    /// Tries to place the callout right of the spot, then left, then below, then above, and takes
    /// the first side where it fits inside the margins. Otherwise it sits at the bottom, centered.
    /// For example, with bounds 1000x600, a 300x150 callout and a spot at X=800, Y=100, 100x50, the
    /// right side fails because 900+18+300+16 is more than 1000. The left side passes because
    /// 800-18-300-16 is 466, so the result is (482, 50).
    /// </summary>
    public static Point PlaceCallout(Rect? spot, Size callout, Size bounds, double gap = 18)
    {
        // The Max with Margin keeps both clamp limits at or above Margin, so a callout larger than
        // the bounds is pinned to the top-left margin rather than given a negative position.
        var maxX = System.Math.Max(Margin, bounds.Width - callout.Width - Margin);
        var maxY = System.Math.Max(Margin, bounds.Height - callout.Height - Margin);

        double ClampX(double x) => System.Math.Min(System.Math.Max(Margin, x), maxX);
        double ClampY(double y) => System.Math.Min(System.Math.Max(Margin, y), maxY);

        // With no spot, or an empty one, the callout is centered in the bounds.
        if (spot is not { } r || r.IsEmpty)
        {
            return new Point(
                ClampX((bounds.Width - callout.Width) / 2),
                ClampY((bounds.Height - callout.Height) / 2));
        }

        var centerX = r.X + (r.Width / 2) - (callout.Width / 2);
        var centerY = r.Y + (r.Height / 2) - (callout.Height / 2);

        // Horizontal placements need no ClampX because this test and the next one already
        // guarantee the callout fits inside the margins.
        if (r.Right + gap + callout.Width + Margin <= bounds.Width)
        {
            return new Point(r.Right + gap, ClampY(centerY));
        }

        if (r.Left - gap - callout.Width - Margin >= 0)
        {
            return new Point(r.Left - gap - callout.Width, ClampY(centerY));
        }

        if (r.Bottom + gap + callout.Height + Margin <= bounds.Height)
        {
            return new Point(ClampX(centerX), r.Bottom + gap);
        }

        if (r.Top - gap - callout.Height - Margin >= 0)
        {
            return new Point(ClampX(centerX), r.Top - gap - callout.Height);
        }

        return new Point(ClampX((bounds.Width - callout.Width) / 2), maxY);
    }
}

/// <summary>
/// Index is zero-based, and Count is the length of the active step list.
/// </summary>
public sealed class TutorialStepEventArgs(TutorialStep step, int index, int count) : System.EventArgs
{
    public TutorialStep Step { get; } = step;

    public int Index { get; } = index;

    public int Count { get; } = count;
}

public sealed class TutorialVm : ViewModelBase
{
    private readonly MainViewModel _main;
    private bool _isVisible;
    private bool _isBusy;
    private int _index;
    /// <summary>
    /// Starts empty, so until Start runs, Current is null and StepLabel and Title are empty
    /// strings.
    /// </summary>
    private IReadOnlyList<TutorialStep> _steps = System.Array.Empty<TutorialStep>();

    public TutorialVm(MainViewModel main)
    {
        _main = main ?? throw new System.ArgumentNullException(nameof(main));
        NextCommand = new RelayCommand(Next);
        BackCommand = new RelayCommand(Back);
        SkipCommand = new RelayCommand(Finish);
    }

    public event System.EventHandler<TutorialStepEventArgs>? StepChanged;

    public event System.EventHandler? Closed;

    public bool IsVisible
    {
        get => _isVisible;
        private set => SetProperty(ref _isVisible, value);
    }

    /// <summary>
    /// The view can set this. While it is true, Next and Back are ignored, but Skip (Finish) still
    /// closes the tour.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public IReadOnlyList<TutorialStep> Steps => _steps;

    public int Index => _index;

    public int Count => _steps.Count;

    public TutorialStep? Current =>
        _index >= 0 && _index < _steps.Count ? _steps[_index] : null;

    public string Title => Current?.Title ?? string.Empty;

    public string Text => Current?.Text ?? string.Empty;

    public string StepLabel => _steps.Count == 0 ? string.Empty : $"{_index + 1} of {_steps.Count}";

    public bool CanGoBack => _index > 0;

    public bool IsLast => _steps.Count > 0 && _index == _steps.Count - 1;

    public string NextLabel => IsLast ? "Done" : "Next";

    public ICommand NextCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand SkipCommand { get; }

    /// <summary>
    /// Can be called again while the tour is showing, and it restarts from the first step of
    /// whichever list the flag selects at that moment.
    /// </summary>
    public void Start()
    {
        _steps = TutorialPlan.For(_main.RoomViewBeta);
        IsBusy = false;
        // Forced because _index may already be 0 from an earlier run while _steps has just been
        // replaced. Without force, no change notification would be sent and bindings would keep
        // showing the old step.
        SetIndex(0, force: true);
        IsVisible = true;
        // Raised after IsVisible is set, so StepChanged handlers see the tour as visible with the
        // new Current.
        RaiseStep();
    }

    public void Next()
    {
        if (!IsVisible || IsBusy)
        {
            return;
        }

        // On the last step, Next closes the tour instead of moving past the end.
        if (IsLast)
        {
            Finish();
            return;
        }

        SetIndex(_index + 1);
        RaiseStep();
    }

    public void Back()
    {
        if (!IsVisible || IsBusy || !CanGoBack)
        {
            return;
        }

        SetIndex(_index - 1);
        RaiseStep();
    }

    public void Finish()
    {
        // The guard stops repeat calls from marking the tour seen again or raising Closed twice.
        // _index is left as it is, and Start resets it.
        if (!IsVisible)
        {
            return;
        }

        IsVisible = false;
        IsBusy = false;
        _main.MarkTutorialSeen();
        Closed?.Invoke(this, System.EventArgs.Empty);
    }

    private void SetIndex(int index, bool force = false)
    {
        if (!force && index == _index)
        {
            return;
        }

        // Every listed property depends on _index or _steps, so all of them are raised together.
        _index = index;
        OnPropertyChanged(nameof(Steps));
        OnPropertyChanged(nameof(Index));
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(StepLabel));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(IsLast));
        OnPropertyChanged(nameof(NextLabel));
    }

    private void RaiseStep()
    {
        // Nothing is raised when the step list is empty.
        if (Current is { } step)
        {
            StepChanged?.Invoke(this, new TutorialStepEventArgs(step, _index, _steps.Count));
        }
    }
}
