using System.Windows.Controls;

namespace BeldaLin.App.Views;

/// <summary>
/// The Controller Tester's host area in the bottom panel (V1.7). No business
/// logic in the view — the layout is all XAML and the view needs no events of
/// its own.
/// </summary>
public partial class ControllerTesterView : UserControl
{
    /// <summary>
    /// Only InitializeComponent; the layout is all XAML.
    /// </summary>
    public ControllerTesterView() => InitializeComponent();
}
