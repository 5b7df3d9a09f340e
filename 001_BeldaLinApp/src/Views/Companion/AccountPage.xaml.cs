using System.Windows.Controls;

namespace BeldaLin.App.Views.Companion;

/// <summary>Account (AccountPageVm): sign-in, pairing code, sync, import, phone QR and play links.</summary>
public partial class AccountPage : UserControl
{
    public AccountPage() => InitializeComponent();
}
