/*
 * Drives the tray flyout from MainViewModel state. Each state property reads through to the main
 * view model, and OnMainChanged re-raises the dependent names when IsGameModeOn or LastScanAt
 * changes. A single toggle command dispatches to whichever main Game Mode on or off command
 * matches the current state, chosen afresh on every call. The other three commands wrap actions
 * supplied by the host.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace BeldaLin.App.ViewModels;

/// Two-state (ON/OFF) shell of the tray flyout. Binds to the same two
/// commands the menu's Game Mode entries use.
public sealed class TrayFlyoutVm : ViewModelBase
{
    public const string TitleOn = "Game Mode is on";
    public const string TitleOff = "Ready to game";
    public const string Detail = "Fewer background apps compete with your game.";
    public const string RestoreHint = "Off puts back everything Game Mode changed.";
    public const string NoScanText = "No scan yet";

    private readonly MainViewModel _main;
    private readonly Func<DateTime, string> _formatTime;

    public TrayFlyoutVm(
        MainViewModel main,
        Action openMain,
        Action openSettings,
        Action exit,
        Func<DateTime, string>? formatTime = null)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        // Without a formatter, times use the current culture's short time pattern, e.g. 14:05 or
        // 2:05 PM depending on culture.
        _formatTime = formatTime ?? (t => t.ToString("t", CultureInfo.CurrentCulture));

        // Both delegates pick the main command anew on every Execute and CanExecute call, so the
        // toggle follows state changes without being rebuilt, and its enablement mirrors the
        // command picked.
        ToggleGameModeCommand = new RelayCommand(
            () => ActiveToggleCommand().Execute(null),
            () => ActiveToggleCommand().CanExecute(null));
        OpenMainCommand = new RelayCommand(openMain);
        OpenSettingsCommand = new RelayCommand(openSettings);
        ExitCommand = new RelayCommand(exit);

        _main.PropertyChanged += OnMainChanged;
    }

    public bool IsGameModeOn => _main.IsGameModeOn;

    public string StateBadge => IsGameModeOn ? "ON" : "OFF";

    public string StateTitle => IsGameModeOn ? TitleOn : TitleOff;

    public string StateDetail => Detail;

    public string RestoreHintText => RestoreHint;

    /// Speakable text = the action the toggle takes next.
    public string ToggleLabel => IsGameModeOn ? "Game Mode off" : "Game Mode on";

    /// <summary>
    /// A null LastScanAt shows NoScanText; otherwise the injected formatter renders the time.
    /// </summary>
    public string LastScanText => _main.LastScanAt is { } at ? "Last scan " + _formatTime(at) : NoScanText;

    public ICommand ToggleGameModeCommand { get; }

    public ICommand OpenMainCommand { get; }

    public ICommand OpenSettingsCommand { get; }

    public ICommand ExitCommand { get; }

    private ICommand ActiveToggleCommand() =>
        IsGameModeOn ? _main.GameModeOffCommand : _main.GameModeOnCommand;

    private void OnMainChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // StateDetail and RestoreHintText are constant, so only the state-dependent names are
            // re-raised here.
            case nameof(MainViewModel.IsGameModeOn):
                OnPropertyChanged(nameof(IsGameModeOn));
                OnPropertyChanged(nameof(StateBadge));
                OnPropertyChanged(nameof(StateTitle));
                OnPropertyChanged(nameof(ToggleLabel));
                break;
            case nameof(MainViewModel.LastScanAt):
                OnPropertyChanged(nameof(LastScanText));
                break;
        }
    }
}
