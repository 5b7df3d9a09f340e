using System.Windows.Controls;
using BeldaLin.App.ViewModels.Beta;

namespace BeldaLin.App.Views.Beta;

/// <summary>The Beta Lab page over <see cref="BetaLabViewModel"/>; each showing refreshes its live readings.</summary>
public partial class BetaLabPage : UserControl
{
    public BetaLabPage()
    {
        InitializeComponent();
        IsVisibleChanged += async (_, e) =>
        {
            if (e.NewValue is true && DataContext is BetaLabViewModel vm) await vm.OnPageShownAsync();
        };
    }
}
