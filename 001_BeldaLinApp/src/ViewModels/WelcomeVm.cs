/*
 * Drives a three-step welcome dialog. Show resets it to the first step and makes it visible. Next
 * and Back move within steps 0 to 2. The dialog closes in one of three ways. Skip marks both the
 * welcome and the tour as seen. Start tour marks only the welcome as seen and starts the tutorial,
 * which marks the tour seen when it finishes. Scan and finish runs the main scan if it can execute
 * and then closes. Theme selection is forwarded to the main view model.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace BeldaLin.App.ViewModels;

public sealed class WelcomeVm : ViewModelBase
{
    public const int StepCount = 3;

    private readonly MainViewModel _main;
    private bool _isVisible;
    private int _step;

    public IReadOnlyList<string> NeverTouched { get; } =
    [
        "Games",
        "Game launchers",
        "Anti-cheat",
        "Voice chat",
        "Audio",
        "NVIDIA software",
    ];

    public WelcomeVm(MainViewModel main)
    {
        _main = main ?? throw new System.ArgumentNullException(nameof(main));

        // Both the clamp and the can-execute check keep Step within 0 to StepCount-1, even if
        // Execute is called directly.
        NextCommand = new RelayCommand(
            () => Step = System.Math.Min(StepCount - 1, Step + 1),
            () => !IsLast);
        BackCommand = new RelayCommand(
            () => Step = System.Math.Max(0, Step - 1),
            () => !IsFirst);
        SkipCommand = new RelayCommand(Finish);
        StartTourCommand = new RelayCommand(FinishAndStartTour);
        // Finish runs even when the scan cannot execute.
        ScanAndFinishCommand = new RelayCommand(() =>
        {
            var scan = _main.ScanCommand;
            if (scan.CanExecute(null))
            {
                scan.Execute(null);
            }

            Finish();
        });

        // Re-raises the main view model's theme change, so bindings to this object refresh when
        // the theme is changed somewhere else.
        _main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedThemePreset))
            {
                OnPropertyChanged(nameof(SelectedThemePreset));
            }
        };
    }

    public bool IsVisible
    {
        get => _isVisible;
        private set => SetProperty(ref _isVisible, value);
    }

    public int Step
    {
        get => _step;
        private set
        {
            if (!SetProperty(ref _step, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsStep0));
            OnPropertyChanged(nameof(IsStep1));
            OnPropertyChanged(nameof(IsStep2));
            OnPropertyChanged(nameof(IsFirst));
            OnPropertyChanged(nameof(IsLast));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(StepLabel));
        }
    }

    public bool IsStep0 => Step == 0;

    public bool IsStep1 => Step == 1;

    public bool IsStep2 => Step == 2;

    public bool IsFirst => Step == 0;

    public bool IsLast => Step == StepCount - 1;

    public bool CanGoBack => !IsFirst;

    public bool CanGoNext => !IsLast;

    public string StepLabel => $"Step {Step + 1} of {StepCount}";

    public IReadOnlyList<ThemePresetViewModel> ThemePresets => _main.ThemePresets;

    public ThemePresetViewModel? SelectedThemePreset
    {
        get => _main.SelectedThemePreset;
        set
        {
            // A null value, such as a cleared list selection, leaves the main view model's theme
            // unchanged.
            if (value is not null)
            {
                _main.SelectedThemePreset = value;
            }
        }
    }

    public ICommand NextCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand SkipCommand { get; }

    public ICommand ScanAndFinishCommand { get; }

    public ICommand StartTourCommand { get; }

    public void Show()
    {
        // Step is reset before the dialog is shown, so it never opens on a step left over from an
        // earlier run.
        Step = 0;
        IsVisible = true;
    }

    public void Finish()
    {
        if (!IsVisible)
        {
            return;
        }

        IsVisible = false;
        _main.MarkWelcomeShown();
        // Skipping the welcome also marks the tour as seen, so it is not offered on its own
        // afterwards.
        _main.MarkTutorialSeen();
    }

    public void FinishAndStartTour()
    {
        if (!IsVisible)
        {
            return;
        }

        IsVisible = false;
        _main.MarkWelcomeShown();
        _main.Tutorial.Start();
    }
}
