using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BeldaLin.App.Views;

public partial class CoreIsolationNote : UserControl
{
}
