using System.Windows.Controls;

namespace Welredex.WPF.Views;

/// <summary>
/// واجهة إدارة الشيكات
/// </summary>
public partial class ChequeManagementView : UserControl
{
    public ChequeManagementView()
    {
        this.InitializeComponent();
    }
}
