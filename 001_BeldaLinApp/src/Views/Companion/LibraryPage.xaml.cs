using System.Windows.Controls;

namespace BeldaLin.App.Views.Companion;

/// <summary>The game library (LibraryPageVm): filters, search, view mode, games and the "what changed" panel.</summary>
public partial class LibraryPage : UserControl
{
    public LibraryPage() => InitializeComponent();
}
