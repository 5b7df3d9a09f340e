using System.Windows.Controls;

namespace BeldaLin.App.Views.Companion;

/// <summary>Updates (UpdatesPageVm): waiting updates, recent patch notes and launcher tips.</summary>
public partial class UpdatesPage : UserControl
{
    public UpdatesPage() => InitializeComponent();
}
