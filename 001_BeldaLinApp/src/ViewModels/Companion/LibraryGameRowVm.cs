/*
 * One library row. Launching goes through PlayLinkHandler, and pin, hide and restore go to async
 * callbacks from the owner keyed by the game's title. Those callbacks can fail without the row
 * changing, because their exceptions are swallowed. The header image URL is the only state set
 * after construction.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.Library;
using BeldaLin.Core.Companion.PlayLinks;

namespace BeldaLin.App.ViewModels.Companion;

/// <summary>One game of the library: launch it through its launcher, pin it, hide it, see what changed.</summary>
public class LibraryGameRowVm : ViewModelBase
{
    private readonly IProcessStarter? _processStarter;
    private readonly Func<string, bool, Task>? _onTogglePin;
    private readonly Func<string, bool, Task>? _onToggleIgnore;
    private string? _headerImageUrl;

    public LibraryGame Game { get; }
    public string Title => Game.Title;
    public string Launcher => Game.Launcher;
    public string? AppId => Game.AppId;
    /// <summary>
    /// Falls back to the raw launcher key when LaunchLinks knows no info for it.
    /// </summary>
    public string LauncherDisplayName => LaunchLinks.GetLauncherInfo(Launcher)?.DisplayName ?? Launcher;
    /// <summary>
    /// Fixed for the row's life, so TogglePinCommand always asks for the opposite of the state the
    /// row was built with.
    /// </summary>
    public bool IsPinned { get; }

    public string LastPlayedText => Game.LastPlayed is DateTime played
        ? "Played " + NewsPageVm.FormatRelativeTime(played.ToLocalTime())
        : "Not played yet";

    /// <summary>
    /// Needs a process starter and either a launch URI or an executable path.
    /// </summary>
    public bool CanLaunch => _processStarter != null
        && (!string.IsNullOrEmpty(Game.LaunchUri) || !string.IsNullOrEmpty(Game.ExecutablePath));

    public string? HeaderImageUrl
    {
        get => _headerImageUrl;
        set => SetProperty(ref _headerImageUrl, value);
    }

    public ICommand LaunchCommand { get; }
    public ICommand WhatChangedCommand { get; }
    public ICommand TogglePinCommand { get; }
    public ICommand IgnoreCommand { get; }
    public ICommand RestoreCommand { get; }

    public LibraryGameRowVm(LibraryGame game, bool isPinned, IProcessStarter? processStarter,
        Action<string>? onWhatChanged, Func<string, bool, Task>? onTogglePin = null,
        Func<string, bool, Task>? onToggleIgnore = null)
    {
        Game = game ?? throw new ArgumentNullException(nameof(game));
        IsPinned = isPinned;
        _processStarter = processStarter;
        _onTogglePin = onTogglePin;
        _onToggleIgnore = onToggleIgnore;

        // CanLaunch checks the process starter, which the null-forgiving call relies on.
        LaunchCommand = new RelayCommand(() => PlayLinkHandler.Launch(Game, _processStarter!), () => CanLaunch);
        WhatChangedCommand = new RelayCommand(() => onWhatChanged?.Invoke(Title));
        TogglePinCommand = new RelayCommand(async () => await RunAsync(_onTogglePin, !IsPinned));
        // Ignore and Restore share one callback and differ only in the value: true hides the game,
        // false brings it back.
        IgnoreCommand = new RelayCommand(async () => await RunAsync(_onToggleIgnore, true));
        RestoreCommand = new RelayCommand(async () => await RunAsync(_onToggleIgnore, false));
    }

    private async Task RunAsync(Func<string, bool, Task>? action, bool value)
    {
        try
        {
            // The title, not AppId, is passed as the key. A missing callback makes the command do
            // nothing.
            if (action != null) await action(Title, value);
        }
        catch
        {
            // The list stays as it was; the next reload shows the saved state.
        }
    }

    public override string ToString() => $"{Title} ({LauncherDisplayName})";
}
