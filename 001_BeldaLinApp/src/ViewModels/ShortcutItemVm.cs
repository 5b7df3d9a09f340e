using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace BeldaLin.App.ViewModels;

/// <summary>Shortcut row.</summary>
public class ShortcutItemVm : ViewModelBase
{
    public string Id { get => _id; set => SetProperty(ref _id, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Category { get => _category; set => SetProperty(ref _category, value); }
    public string Target { get => _target; set => SetProperty(ref _target, value); }
    public bool IsCustom { get => _isCustom; set => SetProperty(ref _isCustom, value); }
    // Custom only: offer Open with Game Mode.
    public bool OpenWithGameMode
    {
        get => _openWithGameMode;
        set
        {
            // Fires only on a real change, so re-setting the same value from a load does not call
            // the host.
            if (SetProperty(ref _openWithGameMode, value))
                OnOpenWithGameModeChanged?.Invoke(this);
        }
    }

    /// <summary>
    /// Invoked after <see cref="OpenWithGameMode"/> actually changes. Set by the host; a bare
    /// ViewModel instance leaves this null. Mirrors ServiceItemVm.TickedChanged.
    /// </summary>
    public Action<ShortcutItemVm>? OnOpenWithGameModeChanged { get; set; }
    /// <summary>
    /// Both commands are assigned by the host and can be null on a bare instance.
    /// </summary>
    public System.Windows.Input.ICommand? OpenCommand { get; set; }
    public System.Windows.Input.ICommand? RemoveCommand { get; set; }

    private string _id = string.Empty; private string _name = string.Empty; private string _category = string.Empty;
    private string _target = string.Empty; private bool _isCustom; private bool _openWithGameMode;
}
