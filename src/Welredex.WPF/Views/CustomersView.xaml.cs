using System.Windows.Controls;

namespace Welredex.WPF.Views;

/// <summary>
/// واجهة إدارة العملاء وإحصائياتهم
/// </summary>
public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        this.InitializeComponent();
    }
}
