/*
 * Escape finishes the welcome flow through a WelcomeVm DataContext and marks the key handled;
 * anything else is left alone.
 */
using System.Windows.Input;
using BeldaLin.App.ViewModels;

namespace BeldaLin.App.Views;

public partial class WelcomeOverlay : System.Windows.Controls.UserControl
{
    public WelcomeOverlay()
    {
        InitializeComponent();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && DataContext is WelcomeVm vm)
            {
                e.Handled = true;
                vm.Finish();
            }
        };
    }
}
