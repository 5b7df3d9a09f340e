/*
 * Shows one launcher's auto-update instructions and offers a command that opens its settings link.
 */
using System.Windows.Input;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion;

namespace BeldaLin.App.ViewModels.Companion;

/// <summary>How to turn on automatic updates in one launcher, with a button to its settings.</summary>
public class LauncherTipVm : ViewModelBase
{
    public LauncherInfo Launcher { get; }
    public string DisplayName => Launcher.DisplayName;
    public string Instructions => Launcher.AutoDownloadInstructions;
    public bool HasDirectSettings => Launcher.HasDirectSettingsUri;
    public ICommand OpenSettingsCommand { get; }

    public LauncherTipVm(LauncherInfo launcher, IProcessStarter? processStarter)
    {
        Launcher = launcher;
        // Enabled only when there is a process starter and a settings URI, which the
        // null-forgiving call relies on.
        OpenSettingsCommand = new RelayCommand(
            () => LauncherLinkOpener.TryOpen(Launcher.SettingsUri, processStarter!),
            () => processStarter != null && !string.IsNullOrEmpty(Launcher.SettingsUri));
    }

    public override string ToString() => DisplayName;
}
