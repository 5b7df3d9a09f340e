using System.Windows.Controls;

namespace BeldaLin.App.Views.Companion;

/// <summary>News (NewsPageVm): headlines, patch notes, releases and the per-game digest.</summary>
public partial class NewsPage : UserControl
{
    public NewsPage() => InitializeComponent();
}
